/*
 * Tests UserManagement's directory lookups against a small LDAP directory that LdapFixture serves
 * from an LDIF text: e-mail, service-account binding, mail sender, and SMS and letter tags. The
 * fixture starts the server once for the class. Connect replaces the static DomainAccounts list so
 * that lookups for the fixture's Domain bind as svc. The tag tests also insert database rows that
 * link a template to that domain and to a userPrincipalName rule.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UMS.Common;
using Xunit;

namespace UMS.Tests
{
    /// <summary>
    /// Runs the LDAP stand-in (stubs/Ldap) on a free port with a small directory; Domain is what a
    /// DomainAccounts row holds to reach it.
    /// </summary>
    public sealed class LdapFixture : IDisposable
    {
        const string Ldif = @"dn: DC=school,DC=local

dn: CN=svc,CN=Users,DC=school,DC=local
sAMAccountName: svc
userPassword: Secret1

dn: CN=Jens Hansen,CN=Users,DC=school,DC=local
sAMAccountName: jhan
mail: jhan@school.local
physicalDeliveryOfficeName: Room 12
description: Teacher
userPrincipalName: jhan@school.local
homeDrive: H:
homeDirectory: \\fs\home\jhan
profilePath: \\fs\profiles\jhan

dn: CN=Karen Persen,CN=Users,DC=school,DC=local
sAMAccountName: kper

dn: CN=SCHOOL,CN=Partitions,CN=Configuration,DC=school,DC=local
objectClass: crossRef
nCName: DC=school,DC=local
dnsRoot: 127.0.0.1
nETBIOSName: SCHOOL
";
        /// <summary>
        /// Temporary file holding the LDIF text, deleted in Dispose.
        /// </summary>
        readonly string ldif = Path.GetTempFileName();
        readonly StandIn server;
        public readonly string Domain;

        public LdapFixture()
        {
            // Mono's LDAP client races its own reader thread when it disconnects a bound connection
            // (NullReferenceException in Novell's Connection.shutdown) when the two threads run on
            // different cores, so the test process is kept on one core from here on.
            string cpu = File.ReadAllLines("/proc/self/status").First(l => l.StartsWith("Cpus_allowed_list:")).Split('\t')[1].Split(',', '-')[0];
            // taskset -p acts on the given process id, -a on all its threads, and -c reads the CPU
            // as a list.
            Process.Start("taskset", $"-a -c -p {cpu} {Process.GetCurrentProcess().Id}").WaitForExit();
            File.WriteAllText(ldif, Ldif);
            server = new StandIn("Ldap", ldif);
            Domain = "127.0.0.1:" + server.Port;
        }

        /// <summary>Makes the stand-in's domain the one domain with a service account, with the given password.</summary>
        public UserManagement.UserManagement Connect(string password = "Secret1", UserManagement.UserManagement um = null)
        {
            // DomainAccounts is static, so this affects every UserManagement in the process;
            // passing a wrong password lets a test check a refused bind.
            UserManagement.UserManagement.DomainAccounts = new List<DomainAccount> { new DomainAccount { Domain = Domain, Username = "svc", Password = password } };
            // An existing instance is reused as is, so only the domain account list changes.
            return um ?? new UserManagement.UserManagement();
        }

        public void Dispose() { server.Dispose(); File.Delete(ldif); }
    }

    [Collection("SqlServer")]
    public class DirectoryTests : IClassFixture<LdapFixture>
    {
        readonly LdapFixture ldap;
        readonly SqlServerFixture db;
        public DirectoryTests(LdapFixture ldap, SqlServerFixture db) { this.ldap = ldap; this.db = db; }

        /// <summary>The directory users jhan and kper (who has no mail, office, description or UPN) as students of a template whose domain is the stand-in's and whose rule makes the UPN StudieNr@db.local.</summary>
        UserManagement.UserManagement WithStudent()
        {
            db.Execute($@"Delete From Students Where StudieNr In ('jhan', 'kper')
Insert Into ADAttributeTypes (ADAttributeTypeName) Values ('string') Declare @t int = SCOPE_IDENTITY()
Insert Into ADAttributes (ADAttributeName, ADAttributeLength, ADAttributeType_ID) Values ('userPrincipalName', 0, @t) Declare @a int = SCOPE_IDENTITY()
Insert Into HowToUpdate (HowToUpdateName) Values ('concatenate all occurrences') Declare @h int = SCOPE_IDENTITY()
Insert Into ADAttributesConfigurationTable (Name) Values ('Directory') Declare @r int = SCOPE_IDENTITY()
Insert Into ADAttributes_HowToUpdate_ConfigurationTable (ADAttributes_ID, ADAttribute_ID, HowToUpdate_ID, PreDBField, DBField, PostDBField, Append, UpdateUserADAttribute, UpdateGroupADAttribute) Values (@r, @a, @h, '', 'StudieNr', '@db.local', 0, 1, 0)
Insert Into ConfigurationTable (Template, FQDNAddUser, ADAttributes_ID) Values ('Directory', '{ldap.Domain}', @r)
Declare @n int = SCOPE_IDENTITY()
Insert Into Students (StudieNr, TemplateNumber, PrimaryTemplateNumber, UserTypes_ID, Action, Fornavne, Efternavn, FullName, NeverReceiveSMS) Values ('jhan', @n, @n, 0, 'Add', 'Jens', 'Hansen', 'Jens Hansen', 0), ('kper', @n, @n, 0, 'Add', 'Karen', 'Persen', 'Karen Persen', 0)");
            var um = db.NewUserManagement();
            um.SQLDBConnection.Dispose();
            return ldap.Connect(um: um);
        }

        [Fact]
        public void GetEMailFromAD_ReadsMailOfUser()
        {
            var um = ldap.Connect();
            // Points the event log at a new local directory, so Entries holds only what this test
            // writes.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
            um.objEventLog = new EventLog("Application", ".", "UMSTests");

            // The domain passed in upper case still finds the service account.
            Assert.Equal("jhan@school.local", um.GetEMailFromAD("jhan", ldap.Domain.ToUpper(), new Utilities.AD()));
            // A domain without a service account gives an empty string.
            Assert.Equal("", um.GetEMailFromAD("jhan", "other.local", new Utilities.AD()));
            Assert.Equal("", um.GetEMailFromAD("kper", ldap.Domain, new Utilities.AD()));
            // The user kper has no mail and also gives an empty string. Only the missing user
            // writes a log entry; the Single check shows the other lookups write none.
            Assert.Equal("", um.GetEMailFromAD("nobody", ldap.Domain, new Utilities.AD()));
            var entry = um.objEventLog.Entries.Cast<EventLogEntry>().Single();
            Assert.Equal(EventLogEntryType.Information, entry.EntryType);
            Assert.Equal("User nobody does not exist in domain: " + ldap.Domain, entry.Message);
        }

        [Fact]
        public void GetEMailFromAD_WrongServicePasswordIsRefused()
        {
            // ThrowsAny accepts any exception type when the bind with a wrong password is refused.
            Assert.ThrowsAny<Exception>(() => ldap.Connect("wrong").GetEMailFromAD("jhan", ldap.Domain, new Utilities.AD()));
        }

        [Fact]
        public void Connect2Domain_BindsWithServiceAccount()
        {
            var um = ldap.Connect();
            var entry = um.Connect2Domain(ldap.Domain);
            Assert.Equal("LDAP://" + ldap.Domain, entry.Path);
            Assert.Equal("Teacher", new Utilities.AD().GetUserInfoNew("jhan", entry).Properties["description"][0]);
            // A domain missing from DomainAccounts throws UMSException with code
            // NoServiceAccountForDomain.
            Assert.Equal(UMSExceptionCode.NoServiceAccountForDomain, Assert.Throws<UMSException>(() => um.Connect2Domain("other.local")).ExceptionCode);
        }

        [Fact]
        public void ReturnMailSenderBasedOnMailProvider_TakesSenderFromDirectory()
        {
            var um = ldap.Connect();
            var provider = (MailProvider)1;
            // With a directory object, the directory mail of jhan replaces the given address.
            // Without one, the result is the user name, then @, then the domain. kper, who has no
            // mail, falls back to that same form.
            Assert.Equal("jhan@school.local", um.ReturnMailSenderBasedOnMailProvider(provider, "", ldap.Domain, "jhan@x.dk", new Utilities.AD()));
            Assert.Equal("jhan@" + ldap.Domain, um.ReturnMailSenderBasedOnMailProvider(provider, "", ldap.Domain, "jhan"));
            Assert.Equal("kper@" + ldap.Domain, um.ReturnMailSenderBasedOnMailProvider(provider, "", ldap.Domain, "kper@x.dk", new Utilities.AD()));
        }

        [Fact]
        public async Task GenerateSMS_FillsDirectoryTags()
        {
            var um = WithStudent();
            // The maximum length is set above the length of both expected messages.
            um.MaxSMSLength = 160;
            var sms = await um.GenerateSMS(null, "<UPN>|<Email>|<Office>|<Description>|<NetBiosName>", new[] { "jhan", "kper" }, null, false);
            // kper's UPN comes from the database rule since the directory has none, and his mail,
            // office and description stay empty.
            Assert.Equal(new[] { "jhan@school.local|jhan@school.local|Room 12|Teacher|SCHOOL", "kper@db.local||||SCHOOL" }, sms.Select(x => x.Message));
        }

        [Fact]
        public async Task ReplaceVariablesTags_FillsDirectoryTags()
        {
            var um = WithStudent();
            var html = await um.ReplaceVariablesTags("<HomeDriveLetter>|<HomeDrivePath>|<ProfilePath>|<Email>|<Office>|<Description>|<UPN>|<NetBiosName>", new[] { "jhan" }, null, null, false, false, false, false, null, SortOrder.Fullname, false, 0, new UserManagement.UserManagement.MergeLetterOptions());
            // Contains is used because the output surrounds the filled text; all directory tags
            // for jhan are filled from the LDIF entry.
            Assert.Contains(@"H:|\\fs\home\jhan|\\fs\profiles\jhan|jhan@school.local|Room 12|Teacher|jhan@school.local|SCHOOL", html);
            Assert.Equal("|||kper@db.local", await um.ReplaceVariablesTags("<Email>|<Office>|<Description>|<UPN>", new[] { "kper" }, null, null, false, false, false, false, null, SortOrder.Fullname, false, 0, new UserManagement.UserManagement.MergeLetterOptions()));
        }
    }
}
