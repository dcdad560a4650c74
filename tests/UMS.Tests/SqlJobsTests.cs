/*
 * Runs UserManagement against a real SQL Server database provided by SqlServerFixture:
 * connections, plain and bulk statements, password generation and storage, copying guest and
 * multiple users, AD attribute rules, SMS and welcome-letter merging, and mail logging. Each test
 * gets its own UM from the fixture and seeds only the rows it needs with the Insert, Template,
 * Student and Person helpers. Unique names from New keep tests from reading each other's rows even
 * though they share one database. The Read helper then checks outcomes by flattening the first row
 * of a query into "|"-separated text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using UMS;
using UMS.Common;
using Xunit;
using SortOrder = UMS.Common.SortOrder;
using UM = UserManagement.UserManagement;

namespace UMS.Tests.Sql
{
    /// <summary>
    /// Tests in the same xUnit collection do not run in parallel, which matters for the tests that
    /// change every row of a table, such as the LastModified update.
    /// </summary>
    [Collection("SqlServer")]
    public class SqlJobsTests : IDisposable
    {
        readonly UM um;
        /// <summary>
        /// Each test gets a new UM with its own open SQLDBConnection, and Dispose closes it after
        /// the test.
        /// </summary>
        public SqlJobsTests(SqlServerFixture fx) => um = fx.NewUserManagement();
        public void Dispose() => um.SQLDBConnection.Dispose();

        /// <summary>
        /// The prefix is followed by the first 8 hex digits of a new GUID, so "T" gives a
        /// 9-character name such as "T" plus eight hex characters.
        /// </summary>
        static string New(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>Inserts one row from the non-null properties of the parts (later parts win); returns its identity, or 0.</summary>
        int Insert(string table, params object[] parts)
        {
            var values = new Dictionary<string, object>();
            foreach (var part in parts)
                foreach (var p in part.GetType().GetProperties())
                    values[p.Name] = p.GetValue(part);
            // Null values are left out of the insert, so those columns take their table defaults.
            var set = values.Where(x => x.Value != null).ToList();
            // The table and column names go straight into the SQL text; only the values are
            // parameters.
            var cmd = new SqlCommand($"Insert Into {table} ({string.Join(", ", set.Select(x => x.Key))}) Values ({string.Join(", ", set.Select(x => "@" + x.Key))})\r\nSelect Convert(int, SCOPE_IDENTITY())", um.SQLDBConnection);
            foreach (var x in set)
                cmd.Parameters.AddWithValue("@" + x.Key, x.Value);
            // For a table without an identity column SCOPE_IDENTITY is NULL, so ExecuteScalar
            // gives DBNull and the method returns 0.
            return cmd.ExecuteScalar() is int id ? id : 0;
        }

        /// <summary>The first row of a query, its fields joined by "|"; null when there is none.</summary>
        string Read(string sql)
        {
            using (var r = new SqlCommand(sql, um.SQLDBConnection).ExecuteReader())
                return r.Read() ? string.Join("|", Enumerable.Range(0, r.FieldCount).Select(r.GetValue)) : null;
        }

        (string Name, int Number) Template(object passwordSettings = null, int? mailId = null, int? adAttributes = null)
        {
            string name = New("T");
            int? settings = passwordSettings == null ? (int?)null : Insert("PasswordSettings", passwordSettings);
            return (name, Insert("ConfigurationTable", new { Template = name, FQDNAddUser = "school.local", PasswordSettings_ID = settings, Mail_ID = mailId, ADAttributes_ID = adAttributes }));
        }

        void Student(string user, (string Name, int Number) t, object more = null) =>
            Insert("Students", new { StudieNr = user, Template = t.Name, PrimaryTemplate = t.Name, TemplateNumber = t.Number, PrimaryTemplateNumber = t.Number, Action = "Add", UserTypes_ID = 1, NeverReceiveSMS = false }, more ?? new { });

        [Fact]
        public async Task Connect_OpensConnectionsFromTheSettings_AndNeedsAServer()
        {
            // The expected string shows the TCP server prefix, the fixed database and timeout,
            // MARS on, the caller name as Application Name, and SQL login credentials.
            Assert.Equal($"Server=tcp:{um.StudentsServer};Database=UMS;Connection Timeout=30;MultipleActiveResultSets=True;Encrypt=False;Application Name=\"Caller\";UID='sa';PWD='Stand-in1'", um.GenerateConnectionString("Caller"));
            using (var sync = um.Connect2SQLServerNoErrorHandling())
            using (var async = await um.Connect2SQLServerNoErrorHandlingAsync("Caller"))
                Assert.Equal(new object[] { 1, 1 }, new[] { sync, async }.Select(c => new SqlCommand("Select 1", c).ExecuteScalar()));
            um.StudentsServerUser = "";
            // With an empty user the string switches to Trusted_Connection, and with no caller
            // given the Application Name is the test assembly's name.
            Assert.EndsWith("Application Name=\"UMS.Tests\";Trusted_Connection=Yes", um.GenerateConnectionString());
            um.StudentsServer = "";
            // An empty server name is rejected before any connection is tried.
            Assert.Equal("SQL Server not specified", (await Assert.ThrowsAsync<Exception>(() => um.Connect2SQLServerNoErrorHandlingAsync())).Message);
        }

        [Fact]
        public async Task SQLCommand_RunsParameterisedStatements()
        {
            string user = New("c");
            um.SQLCommand("Insert Into Passwords (UserName, Password) Values (@u, '1')", 60, new List<SqlParameter> { new SqlParameter("@u", user) });
            await um.SQLCommandAsync("Update Passwords Set Password = '2' Where UserName = @u", 60, new List<SqlParameter> { new SqlParameter("@u", user) });
            // The update only finds the row if the parameterised insert of the previous statement
            // was committed.
            Assert.Equal("2", Read($"Select Password From Passwords Where UserName = '{user}'"));
        }

        [Fact]
        public void PerformSQLNewConnection_RunsTheBatch_AndRollsBackAFailedTransaction()
        {
            string a = New("n"), b = New("n"), c = New("n");
            StringBuilder Batch(string user, string more = "") => new StringBuilder($"Insert Into Passwords (UserName, Password) Values ('{user}', '1')\r\n{more}");
            um.PerformSQLNewConnectionNoErrorHandling(Batch(a));
            // A true second argument runs the batch in a transaction; a's batch without one and
            // b's with one both commit.
            um.PerformSQLNewConnectionNoErrorHandling(Batch(b), true);
            // In c's batch the insert into a missing table fails, so its first insert is rolled
            // back and c's count is 0.
            Assert.ThrowsAny<SqlException>(() => um.PerformSQLNewConnectionNoErrorHandling(Batch(c, "Insert Into NoSuchTable (X) Values (1)"), true));
            Assert.Equal(new[] { "1", "1", "0" }, new[] { a, b, c }.Select(u => Read($"Select Count(*) From Passwords Where UserName = '{u}'")));
        }

        [Fact]
        public async Task DoesTableHaveRows_TellsFilledFromEmptyTables()
        {
            Insert("Passwords", new { UserName = New("r"), Password = "1" });
            Assert.True(await um.DoesTableHaveRows("Passwords"));
            // This table is expected to be empty in the test database.
            Assert.False(await um.DoesTableHaveRows("Office365Teams_RemoveLog"));
        }

        [Fact]
        public async Task ADAttributes_AreBuiltFromTheRulesOfTheUsersTemplate()
        {
            int type = Insert("ADAttributeTypes", new { ADAttributeTypeName = "string" });
            int first = Insert("HowToUpdate", new { HowToUpdateName = "first found occurrence" });
            int all = Insert("HowToUpdate", new { HowToUpdateName = "concatenate all occurrences" });
            int unknown = Insert("HowToUpdate", new { HowToUpdateName = "unknown" });
            int rules = Insert("ADAttributesConfigurationTable", new { Name = "Rules" });
            // Three rules read the Lokation field: department takes the first value found with a
            // prefix and suffix and Append set, description joins all values, and title uses a
            // method the code does not recognise.
            foreach (var (name, how, pre, post) in new[] { ("department", first, "pre-", "-post"), ("description", all, "", ""), ("title", unknown, "T", "") })
                Insert("ADAttributes_HowToUpdate_ConfigurationTable", new { ADAttributes_ID = rules, ADAttribute_ID = Insert("ADAttributes", new { ADAttributeName = name, ADAttributeLength = 0, ADAttributeType_ID = type }), HowToUpdate_ID = how, PreDBField = pre, DBField = "Lokation", PostDBField = post, Append = how == first, UpdateUserADAttribute = true, UpdateGroupADAttribute = false });
            var t = Template(adAttributes: rules);
            var other = Template();
            string u = New("ad"), v = New("ad");
            Student(u, t, new { Lokation = "B" });
            Student(u, t, new { Lokation = "A" });
            Student(v, t, new { Template = other.Name, TemplateNumber = other.Number, Lokation = "C" });

            var department = await um.GetADAttributeFromDB(u, "department", "user");
            // u has rows with B and then A, and the expected value is "pre-A-post", so the
            // first-found value is not the first-inserted row.
            Assert.Equal(("department", "pre-A-post", "Lokation", true), (department.Name, department.Value, department.DBField, department.Append));
            // All occurrences are joined with ";" in no fixed order, so the test splits and sorts
            // them before comparing.
            Assert.Equal(new[] { "A", "B" }, (await um.GetADAttributeFromDB(u, "description", "user")).Value.Split(';').OrderBy(x => x));
            Assert.Equal("pre-C-post", (await um.GetADAttributeFromDB(v, "department", "user")).Value);
            // With the unrecognised method only the prefix "T" is left, and no field value.
            Assert.Equal("T", (await um.GetADAttributeFromDB(u, "title", "user")).Value);
            Assert.True(await um.CheckIfADAttributeIsUsedOnTemplate(t.Name, "department", "user"));
            // The rule has UpdateGroupADAttribute false, so it does not count as used for "group".
            Assert.False(await um.CheckIfADAttributeIsUsedOnTemplate(t.Name, "department", "group"));
        }

        [Fact]
        public async Task GeneratePassword_OneUser_FollowsTheTemplatesSettings()
        {
            var t = Template(new { PasswordComboBox = "CPR-løbenummer", PasswordPreTextBox = "Pw", PasswordPostTextBox = "!" });
            // "CPR-løbenummer" takes the last four digits of "0102031234", which is "1234", and
            // wraps them in the prefix and suffix: "Pw" + "1234" + "!".
            Assert.Equal("Pw1234!", await um.GeneratePassword(New("p"), "Anna", "Ahl", "0102031234", "", null, t.Name, "", false));
        }

        [Fact]
        public async Task GeneratePassword_TwoUsers_EachFromOwnRowAndTemplate_SavedUnderOwnName()
        {
            var birthday = Template(new { PasswordComboBox = "Birthday", PasswordPreTextBox = "B" });
            var random = Template(new { PasswordComboBox = "Random custom", PasswordPreTextBox = "R", PasswordRandomCustom = "z", PasswordRandomCustomLength = 3 });
            string a = New("pa"), b = New("pb"), c = New("pc"), d = New("pd");
            // The birthday template gives "B" plus the Birthday field, "B010203".
            Student(a, birthday, new { Birthday = "010203" });
            // The random custom template repeats its only character "z" three times after "R",
            // giving "Rzzz", and b's Birthday value is ignored.
            Student(b, random, new { Birthday = "040506" });
            Student(c, random);
            Student(d, random);

            var passwords = await um.GeneratePassword(new List<string> { a, b });
            // Ordering by Key == b puts a first, because false sorts before true.
            Assert.Equal(new[] { (a, "B010203"), (b, "Rzzz") }, passwords.OrderBy(x => x.Key == b).Select(x => (x.Key, x.Value)));
            // The same generation must also work on a caller's connection with MARS turned off.
            using (var withoutMars = new SqlConnection(um.GenerateConnectionString().Replace("MultipleActiveResultSets=True", "MultipleActiveResultSets=False")))
            {
                withoutMars.Open();
                Assert.Equal(2, (await um.GeneratePassword(new List<string> { c, d }, false, withoutMars)).Count(x => x.Value == "Rzzz"));
            }
            // b's password is saved with the template's domain and is also copied into
            // Students.InitialPassword.
            Assert.Equal("school.local|Rzzz|Rzzz", Read($"Select Domain, Password, (Select InitialPassword From Students Where StudieNr = UserName) From UserInitialPasswords Where UserName = '{b}'"));
            // a's birthday password is not saved to UserInitialPasswords.
            Assert.Null(Read($"Select * From UserInitialPasswords Where UserName = '{a}'"));

            await um.SaveInitialPassword(a, "school.local", "Saved1");
            // SaveInitialPassword writes both the saved row and the Students column.
            Assert.Equal("Saved1|Saved1", Read($"Select Password, (Select InitialPassword From Students Where StudieNr = UserName) From UserInitialPasswords Where UserName = '{a}'"));
            await um.DeleteSavedInitialPassword(b);
            // Deleting removes the saved row and empties Students.InitialPassword, which shows as
            // "0|".
            Assert.Equal("0|", Read($"Select (Select Count(*) From UserInitialPasswords Where UserName = '{b}'), InitialPassword From Students Where StudieNr = '{b}'"));
        }

        [Fact]
        public async Task GetDeCryptedPassword_DecodesTheStoredPassword_OrReportsAnUnknownUser()
        {
            string user = New("d");
            Insert("Passwords", new { UserName = user, Password = "20 53 117" });
            um.EnCryptedKey = "ABCD";
            // The stored value uses the same space-separated number form as
            // StoredPassword_DecodesWithKey and is decoded with the EnCryptedKey set just before.
            Assert.Equal("Pw1", await um.GetDeCryptedPassword(user, true));
            // A user with no Passwords row throws UMSException with UserNotFound instead of
            // returning an empty string.
            Assert.Equal(UMSExceptionCode.UserNotFound, (await Assert.ThrowsAsync<UMSException>(() => um.GetDeCryptedPassword(New("d"), true))).ExceptionCode);
        }

        [Fact]
        public async Task SaveToDB_InsertsThenUpdatesTheRow()
        {
            string name = New("T");
            // Id 0 means insert, and the new identity is returned.
            int id = await um.SaveToDB(0, "ConfigurationTable", new List<SqlParameter> { new SqlParameter("Template", name), new SqlParameter("FQDNAddUser", "a.local") });
            // A non-zero id updates only the columns passed and returns the same id, so Template
            // keeps its value from the insert.
            Assert.Equal(id, await um.SaveToDB(id, "ConfigurationTable", new List<SqlParameter> { new SqlParameter("FQDNAddUser", "b.local") }));
            Assert.Equal(name + "|b.local", Read($"Select Template, FQDNAddUser From ConfigurationTable Where Number = {id}"));
        }

        [Fact]
        public async Task CheckRecords_AreFound_OrReportedMissing()
        {
            string check = New("ok");
            Insert("ImportFromDB", new { Template = "CheckRecord", CPR = "CheckRecord", AD_Result = check });
            Insert("Moodle_RunStatus", new { Status = check });
            Insert("ImportFromDB_SkemaBrikker", new { SkemaBegivenhed_ID = check });
            // Each check passes silently when a row with the given value exists in its table.
            await um.CheckDatabaseStatus(check);
            await um.CheckDatabaseStatus(check, UMSPrograms.Moodle);
            await um.CheckSkemaBrikkerDatabaseStatus(check);
            // A missing check value throws a plain Exception, and the skema-brikker check has its
            // own message.
            Assert.Equal("Could not find CheckRecord record", (await Assert.ThrowsAsync<Exception>(() => um.CheckDatabaseStatus(New("no")))).Message);
            Assert.Equal("Could not find check record.", (await Assert.ThrowsAsync<Exception>(() => um.CheckSkemaBrikkerDatabaseStatus(New("no")))).Message);
        }

        [Fact]
        public async Task GetTemplateMaxLastModifiedDate_IsTheLatestChange()
        {
            // Every template's LastModified is cleared, so with no dates at all the result is
            // DateTime.MinValue.
            um.SQLCommand("Update ConfigurationTable Set LastModified = Null", 60, new List<SqlParameter>());
            Assert.Equal(DateTime.MinValue, await um.GetTemplateMaxLastModifiedDate());
            var latest = new DateTime(2099, 1, 2, 3, 4, 5);
            Insert("ConfigurationTable", new { Template = New("T"), LastModified = latest });
            Assert.Equal(latest, await um.GetTemplateMaxLastModifiedDate());
        }

        [Fact]
        public async Task CleanUpRemoveLog_DeletesRowsOlderThan180Days()
        {
            Insert("Moodle_RemoveLog", new { WhenRemoved = DateTime.Now.AddDays(-200) });
            Insert("Moodle_RemoveLog", new { WhenRemoved = DateTime.Now.AddDays(-10) });
            await um.CleanUpRemoveLog(UMSPrograms.Moodle);
            // The row 200 days old is removed and the row 10 days old stays, giving 0 rows before
            // the 180-day cut-off and 1 row in total.
            Assert.Equal("0|1", Read($"Select (Select Count(*) From Moodle_RemoveLog Where WhenRemoved < '{DateTime.Now.AddDays(-180):yyyy-MM-dd}'), Count(*) From Moodle_RemoveLog"));
        }

        [Fact]
        public async Task GuestUsers_AreCopiedToImportFromDBOnce_AndExpiredOnesDeleted()
        {
            var t = Template();
            string g = New("g"), old = New("g");
            DateTime end = DateTime.Today.AddDays(30);
            Insert("GuestUsers", new { ConfigurationTable_ID = t.Number, UserName = g, FirstName = "Ann", LastName = "Gest", StartDato = DateTime.Today, EndDato = end, InitialPassword = "pw", CompanyName = "Co" });
            Insert("GuestUsers", new { ConfigurationTable_ID = t.Number, UserName = old, FirstName = "Old", LastName = "Gest", StartDato = end.AddYears(-1), EndDato = DateTime.Today.AddDays(-1) });
            Insert("ActivitiesSMSPhoneNumbers", new { UserName = g, PhoneNumber = "12345678" });
            await um.CopyGuestUsersToTables(true);
            // A second copy must not add a second ImportFromDB row for the same guest.
            await um.CopyGuestUsersToTables(true);
            // Only the current guest is copied, as user type 3, with the end date as dd-MM-yyyy,
            // its phone from ActivitiesSMSPhoneNumbers and the domain from the template; the
            // expired guest is skipped.
            Assert.Equal($"1|Ann Gest|3|{t.Name}|{end:dd-MM-yyyy}|pw|Co|12345678|school.local",
                Read($"Select Count(*), Max(FullName), Max(UserTypes_ID), Max(Aktivitet), Max(SlutDato), Max(InitialPassword), Max(CompanyName), Max(MobilePhone), Max(UserDomain) From ImportFromDB Where StudieNr In ('{g}', '{old}')"));
            // The template name is also added once as an activity in each of the two activity
            // tables.
            Assert.Equal("1|1", Read($"Select (Select Count(*) From ImportFromDB_Aktivitet Where AKTIVITET = '{t.Name}'), (Select Count(*) From ImportFromDB_Aktivitet_Web Where AKTIVITET = '{t.Name}')"));
            await um.DeleteGuestUsersFromDB();
            // Deleting removes only the guest whose EndDato has passed.
            Assert.Equal("1|" + g, Read($"Select Count(*), Max(UserName) From GuestUsers Where UserName In ('{g}', '{old}')"));
        }

        [Fact]
        public async Task MultipleUsers_AreCopiedToStudents_AndExpiredOnesDeleted()
        {
            var t = Template();
            string m = New("m"), old = New("m"), group = New("grp");
            Insert("MultipleUsers", new { ConfigurationTable_ID = t.Number, UserName = m, GroupName = group, StartDato = DateTime.Today, InitialPassword = "pw" });
            Insert("MultipleUsers", new { ConfigurationTable_ID = t.Number, UserName = old, GroupName = group, StartDato = DateTime.Today.AddYears(-1), EndDato = DateTime.Today.AddDays(-1) });
            await um.CopyMultipleUsersToTables(false);
            // Multiple users go into Students as user type 2, with their GroupName as Aktivitet,
            // and the expired one is skipped.
            Assert.Equal($"1|{group}|2|pw", Read($"Select Count(*), Max(Aktivitet), Max(UserTypes_ID), Max(InitialPassword) From Students Where StudieNr In ('{m}', '{old}')"));
            Assert.Equal("1|1", Read($"Select (Select Count(*) From Table_Aktivitet Where AKTIVITET = '{group}'), (Select Count(*) From Table_Aktivitet_Web Where AKTIVITET = '{group}')"));
            await um.DeleteMultipleUsersFromDB();
            // m has no EndDato, so it survives the delete of expired users.
            Assert.Equal("1|" + m, Read($"Select Count(*), Max(UserName) From MultipleUsers Where UserName In ('{m}', '{old}')"));
        }

        [Fact]
        public async Task PerformSQL_BulkInsertsADataTable_ByColumnName()
        {
            string a = New("bulk"), b = New("bulk");
            var table = new DataTable();
            table.Columns.Add("username");
            table.Columns.Add("Password");
            table.Rows.Add(a, "1");
            // The lowercase "username" column still maps to UserName, so column names match
            // without regard to case.
            um.PerformSQL(table, "Passwords", null);
            Assert.Empty(table.Rows);
            table.Rows.Add(b, "2");
            await um.PerformSQLAsync(table, "Passwords", new[] { "UserName", "Password" });
            Assert.Equal("2", Read($"Select Count(*) From Passwords Where UserName In ('{a}', '{b}')"));
            table.Columns.Add("Nope");
            table.Rows.Add(New("bulk"), "3", "x");
            // A DataTable column with no matching database column is reported by name.
            Assert.Equal("Column not found = Nope", (await Assert.ThrowsAsync<Exception>(() => um.PerformSQLAsync(table, "Passwords"))).Message);
            new SqlCommand("Create Table BulkAmounts (Amount decimal(18, 2))", um.SQLDBConnection).ExecuteNonQuery();
            var amounts = new DataTable();
            amounts.Columns.Add("Amount", typeof(decimal));
            amounts.Rows.Add(1.75m);
            um.PerformSQL(amounts, "BulkAmounts", null);
            // A decimal value keeps its two fraction digits through the bulk copy.
            Assert.Equal(1.75m, (decimal)new SqlCommand("Select Amount From BulkAmounts", um.SQLDBConnection).ExecuteScalar());
        }

        /// <summary>A user with two rows on one template; returns the user name and the 8-digit mobile number.</summary>
        (string User, string Phone) Person()
        {
            var t = Template();
            string user = New("p"), phone = new Random().Next(10000000, 99999999).ToString();
            // The phone is stored with a space after the fourth digit, so callers compare against
            // phone.Insert(4, " ").
            Student(user, t, new { CPR = "0101011234", City = "Odense", Adresse = "Vej 1", MobilePhone = phone.Insert(4, " "), AdminSystems_ID = 5, UserDomain = "school.local" });
            // The second row holds different fields and another admin system, so lookups must
            // combine both rows.
            Student(user, t, new { Sted = "Centrum", PostNummer = "5000", AdminSystems_ID = 2 });
            return (user, phone);
        }

        [Fact]
        public void GetValueFromStudentsTable_ReadsTheUsersColumn_OrReportsNoUser()
        {
            var p = Person();
            string employee = New("e");
            Student(employee, Template(), new { CPR = "0202021234", UserTypes_ID = 0 });
            Assert.Equal("0101011234", um.GetValueFromStudentsTable(p.User, "CPR", UserTypes.Student));
            // Without a user type argument the employee row with UserTypes_ID 0 is still found.
            Assert.Equal("0202021234", um.GetValueFromStudentsTable(employee, "CPR"));
            // With ThrowException false an unknown user gives an empty string.
            Assert.Equal("", um.GetValueFromStudentsTable(New("p"), "CPR", ThrowException: false));
            Assert.Equal(UMSExceptionCode.NoUserExistsInStudentsCriteriaTable, Assert.Throws<UMSException>(() => um.GetValueFromStudentsTable(New("p"), "CPR")).ExceptionCode);
        }

        [Fact]
        public async Task GetUserInformation_TakesEachFieldFromAnyOfTheUsersRows()
        {
            var p = Person();
            var info = await um.GetUserInformation(p.User, UserTypes.Student);
            // City, street and phone come from the first row, and area and postal code from the
            // second.
            Assert.Equal(("Odense", "5000", "Centrum", "Vej 1", p.Phone.Insert(4, " ")), (info.City, info.PostalCode, info.Area, info.Street, info.MobilePhone));
        }

        [Fact]
        public async Task GetPhoneNumber_IsTheUsersMobilePhone()
        {
            var p = Person();
            Assert.Equal(p.Phone.Insert(4, " "), await um.GetPhoneNumber(p.User));
        }

        [Fact]
        public async Task GetAdminSystems_ListsTheUsersSystems()
        {
            var p = Person();
            // Both rows contribute, giving the systems 2 and 5.
            Assert.Equal(new[] { 2, 5 }, (await um.GetAdminSystems(p.User)).Select(x => (int)x).OrderBy(x => x));
        }

        [Fact]
        public async Task GetUsernameAndDomainFromMobilePhoneNumber_FindsTheUserByAnySpelling()
        {
            var p = Person();
            um.CountryCode = "45";
            um.LocalNumberLength = 8;
            // The number is given as "45" followed by the eight digits without the space, and it
            // still matches the stored spelling.
            Assert.Equal(Tuple.Create(p.User, "school.local"), await um.GetUsernameAndDomainFromMobilePhoneNumber("45" + p.Phone));
            // An unknown number gives two empty strings, not null.
            Assert.Equal(Tuple.Create("", ""), await um.GetUsernameAndDomainFromMobilePhoneNumber("4500000000"));
        }

        [Fact]
        public async Task GenerateSMS_FillsTheTagsPerUser_AndWritesToGuardians()
        {
            var t = Template();
            string a = New("sa"), b = New("sb");
            Student(a, t, new { Fornavne = "Anna", Efternavn = "Ahl", FullName = "Anna Ahl", MobilePhone = "+45 1234 5678", PrivateMail = "anna@x.dk", Lokation = "Aarhus", Sted = "Nord", Guardian1MobilePhoneNumber = "11111111", Guardian1Mail = "g1@x.dk", Guardian2MobilePhoneNumber = "n/a", Guardian2Mail = "g2@x.dk" });
            Student(b, t, new { Fornavne = "Bo", FullName = "Bo", MobilePhone = "none", Lokation = "Odense", Sted = "Syd" });
            um.MaxSMSLength = 160;
            // The sender name is the full name of user a; the tag values come from each listed
            // user.
            var sms = await um.GenerateSMS(a, "Hi <First name> <Last name> (<Username>) <Location>/<Sted> - <Sender Name>", new[] { b, a }, null, false);
            // The result lists a before b even though b is passed first. b's empty last name
            // leaves two spaces, and its phone "none" gives a null PhoneNumber.
            Assert.Equal(new[] { ("+45 1234 5678", "anna@x.dk", a, $"Hi Anna Ahl ({a}) Aarhus/Nord - Anna Ahl"), (null, "", b, $"Hi Bo  ({b}) Odense/Syd - Anna Ahl") },
                sms.Select(x => (x.PhoneNumber, x.EMail, x.Username, x.Message)));
            Assert.All(sms, x => Assert.Equal(("school.local", false), (x.Domain, x.NeverReceiveSMS)));

            um.MaxSMSLength = 9;
            // The last argument true writes to each guardian with a phone or mail. A phone of
            // "n/a" becomes null, and MaxSMSLength 9 cuts each message to "Dear pare".
            var guardians = await um.GenerateSMS(null, "Dear parent of <Name>", new[] { a }, null, false, true);
            Assert.Equal(new[] { ("11111111", "g1@x.dk", "Dear pare"), (null, "g2@x.dk", "Dear pare") }, guardians.Select(x => (x.PhoneNumber, x.EMail, x.Message)));
        }

        [Fact]
        public async Task WelcomeLetter_UsesTheListsLanguage_AndFillsTextTagsPerUser()
        {
            var t = Template(new { PasswordPreTextBox = "Start1" });
            string a = New("wa"), b = New("wb");
            Student(a, t, new { Fornavne = "Anna", Efternavn = "Ahl", FullName = "Anna Ahl" });
            Student(b, t, new { Fornavne = "Bo", Efternavn = "Bak", FullName = "Bo Bak" });
            int id = Insert("ActivitiesWebMergeLists", new { CanBeUsedOnUserType = 0, HTMLCode = "Welcome <Name>", HTMLCodeDK = "Hej <Firstname> <Lastname> (<Username>), kode <Password>. " });
            Assert.Equal(new[] { "1", "0" }, await um.GetITRuleLanguages(id));
            // The Danish language picks HTMLCodeDK. The password is just the template's prefix
            // "Start1", since no password method is set, and no page breaks are added between
            // users.
            Assert.Equal($"Hej Anna Ahl ({a}), kode Start1. Hej Bo Bak ({b}), kode Start1. ",
                await um.GenerateWelcomeLetterV2(new[] { b, a }, id, null, false, false, false, false, true, (int)Languages.Danish, "", null, SortOrder.Fullname, new UM.MergeLetterOptions { IncludePageBreaks = false }));

            // The picture is looked up in a Pictures folder next to the given bin folder and named
            // after the user.
            string c = New("wc"), site = Path.Combine(Path.GetTempPath(), New("site"));
            Student(c, t, new { FullName = "Carl Cox", UserTypes_ID = 0 });
            Directory.CreateDirectory(Path.Combine(site, "bin"));
            Directory.CreateDirectory(Path.Combine(site, "Pictures"));
            File.WriteAllBytes(Path.Combine(site, "Pictures", a + ".jpg"), new byte[] { 1, 2, 3 });
            int students = Insert("ActivitiesWebMergeLists", new { CanBeUsedOnUserType = 2, HTMLCode = "<p><Name> (<Username>)</p><img src=\"<Picture>\">" });
            // c has user type 0 and the list is for type 2, so only a is merged. The three bytes
            // are embedded as base64 "AQID".
            Assert.Equal($"<p>Anna Ahl ({a})</p><img src=\"data:image/png;base64, AQID\">",
                await um.GenerateWelcomeLetterV2(new[] { c, a }, students, null, false, false, false, false, false, (int)Languages.English, "", null, SortOrder.Fullname, new UM.MergeLetterOptions { IncludePageBreaks = false, BurnImageIntoHtml = true, PrivateBinPath = Path.Combine(site, "bin") }));
        }

        [Fact]
        public async Task ReplaceVariablesTags_LaysTheUsersOutInATableOrList_AndHidesIDNumbers()
        {
            var t = Template();
            string a = New("la"), b = New("lb");
            Student(a, t, new { FullName = "Anna Ahl" });
            Student(b, t, new { FullName = "Bo Bak" });
            // One row with two columns gives two cells of 100 / 2 = 50% width, with the users in
            // full-name order.
            Assert.Equal($"Class <table style=\"width:100%;\" > <tr><td style=\"width:50%;\">Anna Ahl {a}</td><td style=\"width:50%;\">Bo Bak {b}</td></tr></table> end",
                await um.ReplaceVariablesTags("Class <Labels Rows=1 Columns=2><Name> <Username></Labels> end", new[] { b, a }, null, null, false, false, false, false, "", SortOrder.Fullname, false, 0, new UM.MergeLetterOptions()));
            Assert.Equal("<table style=\"width:100%;\" > <tr><td style=\"width:50%;\">Anna Ahl</td><td style=\"width:50%;\">Bo Bak</td></tr></table> end",
                await um.ReplaceVariablesTags("<Labels Rows=1 Columns=2><Name></Labels> end", new[] { b, a }, null, null, false, false, false, false, "", SortOrder.Fullname, false, 0, new UM.MergeLetterOptions()));
            // In a List block each user repeats the inner text, separator included.
            Assert.Equal("Anna Ahl;Bo Bak; end",
                await um.ReplaceVariablesTags("<List Rows=x><Name>;</List> end", new[] { b, a }, null, null, false, false, false, false, "", SortOrder.Fullname, false, 0, new UM.MergeLetterOptions()));

            // The password is the CPR column, and ID numbers are not to be shown.
            string c = New("lc");
            Student(c, Template(new { PasswordComboBox = "CPR", PasswordPreTextBox = "Pw" }), new { CPR = "1" });
            Insert("Passwords", new { UserName = c, Password = "20 53 117" });
            um.EnCryptedKey = "ABCD";
            // The CPR tag is left unreplaced, and both password tags come out empty.
            Assert.Equal("<CPR>||", await um.ReplaceVariablesTags("<CPR>|<Password>|<Password asterisks>", new[] { c }, null, null, false, false, false, false, "", SortOrder.Fullname, false, 0, new UM.MergeLetterOptions()));
        }

        [Fact]
        public async Task GlobalErrorAndStatusMails_FindTheirAccount_AndLogTheFailedSend()
        {
            // The listener is stopped right after the port is read, so nothing listens on it and
            // every send attempt fails.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            int mail = Insert("MailAccounts", new { Description = "Jobs", MailAccountFrom = "ums@example.com", MailAccountTo = "admin@example.com", MailAccountMailServer = "127.0.0.1", MailServerUserName = "u", MailServerPassword = "p", PortNumber = port, UseSSL = false, UseGraph = false, MailProvider = 0 });
            Insert("Table_DatabaseInformation", new { GlobalMailAddress = mail });
            var t = Template(mailId: mail);
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), New("log"))).FullName + "/";
            // The static MailAccounts cache is cleared so that it is loaded again with the new
            // account, and it is cleared again at the end so later tests load their own accounts.
            UM.MailAccounts = null;
            um.UseLogFile = true;
            um.Path = dir;
            um.CreateLogFile();
            await um.SendGlobalErrorMail("Failed", "Body");
            await um.SendStatusMail(t.Name, "Status", "Body");
            um.CloseLogFile();
            // Each of the two failed sends writes one error line to the log named after the test
            // assembly.
            Assert.Equal(2, Regex.Matches(File.ReadAllText(dir + "UMS.Tests.Log"), "Error\t\t\t").Count);
            // The cache was filled from the database during the sends, with the account's port.
            Assert.Equal(port, UM.MailAccounts.Single(x => x.ID == mail).PortNumber);
            UM.MailAccounts = null;
            Directory.Delete(dir, true);
        }
    }
}
