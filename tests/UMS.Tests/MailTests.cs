/*
 * Tests UserManagement's mail sending against a netDumbster SimpleSmtpServer started for each test
 * instance on its own port. It also tests the error paths when that server is stopped: rethrowing,
 * writing to the log file, and writing to the event log. StatusMailTests adds the database path,
 * where MailAccounts rows referenced by Table_DatabaseInformation and ConfigurationTable supply
 * sender, recipient and server.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using netDumbster.smtp;
using Xunit;

namespace UMS.Tests
{
    public class MailTests : IDisposable
    {
        readonly SimpleSmtpServer smtp = SimpleSmtpServer.Start();
        readonly UserManagement.UserManagement um = new UserManagement.UserManagement { ScriptName = "MailTests" };
        /// <summary>
        /// A unique temporary directory, with a trailing "/" because the log file path is built by
        /// appending the file name.
        /// </summary>
        readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName + "/";
        int Port => smtp.Configuration.Port;
        public void Dispose() { smtp.Stop(); Directory.Delete(dir, true); }

        static string Lines(params string[] lines) => string.Join(Environment.NewLine, lines);

        /// <summary>
        /// Subject and body span several lines so the tests can see how line breaks are converted.
        /// </summary>
        Task Send(bool throwError) =>
            um.SendMailAsync("ums@example.com", "admin@example.com", Lines("Job", "done"), Lines("Line 1", "Line 2<br>", "Line 3"), "127.0.0.1", "user", "pw", Port, false, throwError);

        [Fact]
        public async Task SendMailAsync_SendsHtmlWithLineBreaks()
        {
            await Send(true);
            var mail = smtp.ReceivedEmail.Single();
            Assert.Equal("ums@example.com", mail.FromAddress.Address);
            Assert.Equal("admin@example.com", mail.ToAddresses.Single().Address);
            // Line breaks in the subject are removed, so "Job" and "done" run together.
            Assert.Equal("Jobdone", mail.Subject);
            // Line breaks in the body become <br>, except after a line that already ends in <br>,
            // so no tag is doubled.
            Assert.Equal("Line 1<br>Line 2<br>Line 3", mail.MessageParts[0].BodyData);
            Assert.Contains("Content-Type: text/html", mail.Data);
        }

        [Fact]
        public async Task SendMailAsync_MailMessage_IsSentAsHtml()
        {
            await um.SendMailAsync(new MailMessage("ums@example.com", "admin@example.com", "Status", "<b>All done</b>"), "user", "127.0.0.1", "pw", Port, false);
            var mail = smtp.ReceivedEmail.Single();
            Assert.Equal(("ums@example.com", "admin@example.com", "Status", "<b>All done</b>"), (mail.FromAddress.Address, mail.ToAddresses.Single().Address, mail.Subject, mail.MessageParts[0].BodyData));
            Assert.Contains("Content-Type: text/html", mail.Data);
        }

        [Fact]
        public async Task NoServer_IsRethrownOnRequestOrWrittenToLogFile()
        {
            smtp.Stop();
            // With throwError true, the SmtpException reaches the caller.
            var error = await Assert.ThrowsAsync<SmtpException>(() => Send(true));
            um.UseLogFile = true;
            um.Path = dir;
            um.CreateLogFile();
            // With throwError false, the same error message is written to Path + ScriptName +
            // ".Log" instead.
            await Send(false);
            um.CloseLogFile();
            Assert.Contains(error.Message, File.ReadAllText(dir + "MailTests.Log"));
        }

        [Fact]
        public async Task NoServer_MailMessage_IsWrittenToEventLogAndRethrown()
        {
            // A log store inside the test directory keeps entries from other tests out of Entries.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + dir);
            um.objEventLog = new EventLog("Application", ".", "UMS.Tests");
            smtp.Stop();
            var error = await Assert.ThrowsAsync<SmtpException>(() => um.SendMailAsync(new MailMessage("ums@example.com", "admin@example.com", "Status", "Body"), "user", "127.0.0.1", "pw", Port, false));
            var entry = um.objEventLog.Entries.Cast<EventLogEntry>().Single();
            Assert.Equal(EventLogEntryType.Error, entry.EntryType);
            // The entry starts with the method name, ScriptName and "Error", then the exception
            // message; the MailMessage overload logs and also rethrows.
            Assert.StartsWith("(SendMailAsync) MailTests Error\r\n" + error.Message, entry.Message);
        }
    }

    [Collection("SqlServer")]
    public class StatusMailTests : IDisposable
    {
        readonly SimpleSmtpServer smtp = SimpleSmtpServer.Start();
        readonly UserManagement.UserManagement um;
        public StatusMailTests(SqlServerFixture sql) => um = sql.NewUserManagement();
        public void Dispose() { smtp.Stop(); um.SQLDBConnection.Dispose(); }

        [Fact]
        public async Task GlobalErrorAndStatusMails_AreSentWithTheirMailAccount()
        {
            // A unique template name keeps this row apart from others in ConfigurationTable.
            string template = "Mail" + Guid.NewGuid().ToString("N");
            // Table_DatabaseInformation is cleared so that its one row points GlobalMailAddress at
            // the new account's id.
            new SqlCommand($@"Insert Into MailAccounts (Description, MailAccountFrom, MailAccountTo, MailAccountMailServer, PortNumber) Values ('Test', 'ums@example.com', 'admin@example.com', '127.0.0.1', {smtp.Configuration.Port})
Declare @id int = SCOPE_IDENTITY()
Delete From Table_DatabaseInformation
Insert Into Table_DatabaseInformation (GlobalMailAddress) Values (@id)
Insert Into ConfigurationTable (Template, Mail_ID) Values ('{template}', @id)", um.SQLDBConnection).ExecuteNonQuery();
            // The static MailAccounts list is loaded before sending, since the send methods look
            // up accounts there.
            UserManagement.UserManagement.MailAccounts = await um.GetMailAccounts();
            await um.SendGlobalErrorMail("Errors", "Job failed");
            await um.SendStatusMail(template, "Status", "Job done");
            // An unknown template sends nothing; only two mails are expected.
            await um.SendStatusMail("NoSuchTemplate", "Status", "Not sent");
            // Sorting makes the comparison independent of the order in which the mails arrived.
            Assert.Equal(new[] { "ums@example.com admin@example.com Errors Job failed", "ums@example.com admin@example.com Status Job done" },
                smtp.ReceivedEmail.Select(m => $"{m.FromAddress.Address} {m.ToAddresses.Single().Address} {m.Subject} {m.MessageParts[0].BodyData}").OrderBy(x => x));
        }
    }
}
