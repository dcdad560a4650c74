/*
 * Integration tests that run UserManagement's catalog checks, schema jobs, table templates and
 * per-user data methods against the SqlServerFixture database. Each test creates its own objects
 * or rows through db.Execute, using names that start with Cat or cat. It then calls the method
 * under test on um and checks the result directly or reads rows back with Rows. Rows added to
 * shared tables such as Students get distinct user names, and some tests delete them again at the
 * end.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using UMS.Common;
using UMS.EnumAttributes;
using Xunit;

namespace UMS.Tests.Catalog
{
    /// <summary>
    /// Joining the SqlServer collection hands the class the shared SqlServerFixture through its
    /// constructor. xUnit also keeps it from running in parallel with other classes of that
    /// collection.
    /// </summary>
    [Collection("SqlServer")]
    public class CatalogJobsTests : IDisposable
    {
        readonly SqlServerFixture db;
        /// <summary>
        /// xUnit constructs the class anew for every test, so each test gets its own
        /// UserManagement, and Dispose closes that instance's connection.
        /// </summary>
        readonly UserManagement.UserManagement um;
        public CatalogJobsTests(SqlServerFixture db) { this.db = db; um = db.NewUserManagement(); }
        public void Dispose() => um.SQLDBConnection.Dispose();

        /// <summary>Each row of the query as "value|value|…".</summary>
        string[] Rows(string sql)
        {
            // Reads through um's own connection, so it sees what the methods under test wrote
            // there. Fields are joined with string.Join, so DBNull becomes an empty string and bit
            // becomes True or False; for example, the row (40, 'Bob') gives "40|Bob".
            var rows = new List<string>();
            using (var r = new SqlCommand(sql, um.SQLDBConnection).ExecuteReader())
                while (r.Read())
                    rows.Add(string.Join("|", Enumerable.Range(0, r.FieldCount).Select(i => r[i])));
            return rows.ToArray();
        }

        /// <summary>
        /// Column names in column order, compared with expected arrays to check the schema that
        /// GetTable builds.
        /// </summary>
        static string[] Names(DataTable t) => t.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToArray();

        [Fact]
        public async Task DoesTableExist_IgnoresCase()
        {
            db.Execute("Create Table CatTableProbe (A int)");
            // The table is created in mixed case and looked up in lower case, and the test expects
            // a match.
            Assert.True(await um.DoesTableExist("cattableprobe"));
            Assert.False(await um.DoesTableExist("CatNoTable"));
        }

        [Fact]
        public async Task DoesColumnExistInTable_IgnoresCase()
        {
            db.Execute("Create Table CatColumnProbe (Name nvarchar(10))");
            Assert.True(um.DoesColumnExistInTable("catcolumnprobe", "NAME"));
            Assert.False(await um.DoesColumnExistInTableAsync("CatColumnProbe", "Age"));
        }

        [Fact]
        public async Task DoesStoredProcedureExist()
        {
            // This test creates no procedure, so SPSavePasswordChange must already exist in the
            // fixture database.
            Assert.True(um.DoesStoredProcedureExist("SPSavePasswordChange"));
            Assert.False(await um.DoesStoredProcedureExistAsync("SPNoProcedure"));
            Assert.False(await um.DoesStoredProcedureExistAsync(""));
        }

        [Fact]
        public async Task DoesIndexExist_OnTheNamedTable()
        {
            // The second assertion pairs a real index name with a table that lacks it, so the
            // method must match index and table together.
            db.Execute("Create Table CatIndexProbe (A int)\r\nCreate Index IX_CatIndexProbe On CatIndexProbe (A)");
            Assert.True(await um.DoesIndexExist("ix_catindexprobe", "catindexprobe"));
            Assert.False(await um.DoesIndexExist("IX_CatIndexProbe", "CatNoTable"));
        }

        [Fact]
        public async Task DoesViewExist_NotForTables()
        {
            db.Execute("Create Table CatViewBase (A int)");
            db.Execute("Create View CatViewProbe As Select A From CatViewBase");
            Assert.True(um.DoesViewExist("CatViewProbe"));
            // A table of the queried name must not count as a view, and an empty name gives false
            // rather than an exception.
            Assert.False(await um.DoesViewExistAsync("CatViewBase"));
            Assert.False(await um.DoesViewExistAsync(""));
        }

        [Fact]
        public async Task DoesUniqueConstraintExist_NotForPrimaryKeys()
        {
            // Both a primary key and a unique constraint are key constraints in the SQL Server
            // catalog, and only the unique one is expected to be reported.
            db.Execute("Create Table CatUniqueProbe (ID int Constraint PK_CatUniqueProbe Primary Key, Code nvarchar(10) Constraint UQ_CatUniqueProbe Unique)");
            Assert.True(um.DoesUniqueConstraintExist("UQ_CatUniqueProbe"));
            Assert.False(await um.DoesUniqueConstraintExistAsync("PK_CatUniqueProbe"));
            Assert.False(await um.DoesUniqueConstraintExistAsync(""));
        }

        [Fact]
        public async Task DoesTriggerExist_NotForTables()
        {
            db.Execute("Create Table CatTriggerProbe (A int, B int)");
            // The trigger copies A into B after each insert; asking for the table's own name must
            // give false.
            db.Execute("Create Trigger TR_CatTriggerProbe On CatTriggerProbe After Insert As Update CatTriggerProbe Set B = A");
            Assert.True(um.DoesTriggerExist("TR_CatTriggerProbe"));
            Assert.False(await um.DoesTriggerExistAsync("CatTriggerProbe"));
            Assert.False(um.DoesTriggerExist(""));
        }

        [Fact]
        public async Task DoesUserDefinedFunctionExist_TableValuedOnly()
        {
            // A multi-statement table-valued function and a scalar one; only the table-valued
            // function is expected to count.
            db.Execute("Create Function dbo.CatTableFunction (@N int) Returns @T Table (N int) As Begin Insert @T Values (@N) Return End");
            db.Execute("Create Function dbo.CatScalarFunction (@N int) Returns int As Begin Return @N End");
            Assert.True(um.DoesUserDefinedFunctionExist("CatTableFunction"));
            Assert.False(await um.DoesUserDefinedFunctionExistAsync("CatScalarFunction"));
            Assert.False(await um.DoesUserDefinedFunctionExistAsync(""));
        }

        [Fact]
        public async Task GetTableFieldNames_InOrder_UnknownTableThrows()
        {
            db.Execute("Create Table CatFieldNames (ID int Identity(1,1), Name nvarchar(10), Age int)");
            // The order is the creation order and includes the identity column ID, which GetTable
            // leaves out.
            Assert.Equal(new[] { "ID", "Name", "Age" }, um.GetTableFieldNames("CatFieldNames"));
            // Assert.ThrowsAsync<Exception> requires exactly the Exception type, not a subclass,
            // with this exact message.
            var e = await Assert.ThrowsAsync<Exception>(() => um.GetTableFieldNamesAsync("CatNoTable"));
            Assert.Equal("Error getting table columns from CatNoTable", e.Message);
        }

        [Fact]
        public async Task GetTableCreatedDate_MinValueForUnknownTable()
        {
            // The window runs from a minute before creation to a minute after the call, so small
            // clock differences between test host and server still pass.
            var before = DateTime.Now.AddMinutes(-1);
            db.Execute("Create Table CatCreatedDate (A int)");
            Assert.InRange(await um.GetTableCreatedDate("CatCreatedDate"), before, DateTime.Now.AddMinutes(1));
            // An unknown table yields DateTime.MinValue instead of throwing.
            Assert.Equal(DateTime.MinValue, await um.GetTableCreatedDate("CatNoTable"));
        }

        [Fact]
        public async Task DeleteStatisticsFromTable_DropsOnlyThatColumnsStatistics()
        {
            // Each statistics object covers one column, and the table has no index whose
            // statistics would also appear in sys.stats.
            db.Execute("Create Table CatStats (A int, B int)\r\nCreate Statistics ST_CatStats_A On CatStats (A)\r\nCreate Statistics ST_CatStats_B On CatStats (B)");
            await um.DeleteStatisticsFromTable("CatStats", "A");
            // After dropping by column A, only the statistics on B remain.
            Assert.Equal(new[] { "ST_CatStats_B" }, Rows("Select name From sys.stats Where object_id = OBJECT_ID('CatStats')"));
        }

        [Fact]
        public async Task DeleteAllIndexesFromTable_KeepsPrimaryKey()
        {
            db.Execute("Create Table CatIndexes (ID int Constraint PK_CatIndexes Primary Key, A int, B int)\r\nCreate Index IX_CatIndexes_A On CatIndexes (A)\r\nCreate Unique Index IX_CatIndexes_B On CatIndexes (B)");
            // The name is passed in lower case; the plain index and the unique index are both
            // dropped, and only the primary key's index survives.
            await um.DeleteAllIndexesFromTable("catindexes");
            Assert.Equal(new[] { "PK_CatIndexes" }, Rows("Select name From sys.indexes Where object_id = OBJECT_ID('CatIndexes') And name Is Not Null"));
        }

        [Fact]
        public async Task DeleteAllForeignKeyConstraintsFromTable_LetsOrphansIn()
        {
            db.Execute("Create Table CatFkParent (ID int Primary Key)\r\nCreate Table CatFkChild (ID int, ParentID int Constraint FK_CatFkChild Foreign Key References CatFkParent (ID))");
            // Parent 7 does not exist in CatFkParent, so the insert fails while the foreign key is
            // in place and succeeds once it is gone.
            Assert.Throws<SqlException>(() => db.Execute("Insert CatFkChild Values (1, 7)"));
            await um.DeleteAllForeignKeyConstraintsFromTable("CatFkChild");
            db.Execute("Insert CatFkChild Values (1, 7)");
        }

        /// <summary>
        /// Row shape for CreateTable; the assertions below fix how each property maps to a column.
        /// </summary>
        public class CatRow
        {
            /// <summary>
            /// AllowNull = false makes Name Not Null, which is why the insert that omits it fails.
            /// </summary>
            [DBField(FieldLength = 20, AllowNull = false)] public string Name { get; set; }
            /// <summary>
            /// FieldName renames the column, so it appears as Years, not Age.
            /// </summary>
            [DBField(FieldName = "Years")] public int Age { get; set; }
            /// <summary>
            /// FieldLength = int.MaxValue comes back from GetTable as MaxLength -1.
            /// </summary>
            [DBField(FieldLength = int.MaxValue)] public string Notes { get; set; }
            /// <summary>
            /// Without an attribute, a string column is read back with MaxLength 100.
            /// </summary>
            public string Town { get; set; }
            public bool Active { get; set; }
            /// <summary>
            /// The enum property is expected to become an int column.
            /// </summary>
            public UserTypes Kind { get; set; }
            /// <summary>
            /// The List&lt;string&gt; property produces no column at all.
            /// </summary>
            public List<string> Tags { get; set; }
        }

        [Fact]
        public async Task CreateTable_ReplacesTableWithColumnsOfDBFieldClass()
        {
            // The existing table with column Old is replaced; the expected column list has no Old.
            db.Execute("Create Table CatCreated (Old int)");
            await um.CreateTable<CatRow>("CatCreated");
            var t = um.GetTable("CatCreated");
            Assert.Equal(new[] { "Name", "Years", "Notes", "Town", "Active", "Kind" }, Names(t));
            Assert.Equal(new[] { typeof(string), typeof(int), typeof(string), typeof(string), typeof(bool), typeof(int) }, t.Columns.Cast<DataColumn>().Select(c => c.DataType));
            Assert.Equal(new[] { 20, -1, 100 }, new[] { "Name", "Notes", "Town" }.Select(c => t.Columns[c].MaxLength));
            Assert.Throws<SqlException>(() => db.Execute("Insert CatCreated (Years) Values (1)"));
        }

        [Fact]
        public void GetTable_LeavesOutIdentityAndExcluded_KeepsDefaultsAndLengths()
        {
            // The defaults are written in different forms: bit as 1 and as the string 'false', int
            // as 5, and nvarchar as N'New'.
            db.Execute("Create Table CatTemplate (ID int Identity(1,1) Primary Key, Active bit Not Null Default 1, Hidden bit Default 'false', Copies int Default 5, Title nvarchar(30) Default N'New', Secret nvarchar(10))");
            // "SECRET" in upper case still removes column Secret, and the identity column ID is
            // left out without being listed.
            var t = um.GetTable("CatTemplate", new[] { "SECRET" });
            Assert.Equal(new[] { "Active", "Hidden", "Copies", "Title" }, Names(t));
            // Defaults come back as typed values with quotes and the N prefix stripped: true,
            // false, 5 and "New".
            Assert.Equal(new object[] { true, false, 5, "New" }, t.Columns.Cast<DataColumn>().Select(c => c.DefaultValue));
            Assert.Equal(30, t.Columns["Title"].MaxLength);
            // The result is an empty template: schema only, no rows.
            Assert.Equal(0, t.Rows.Count);
        }

        [Fact]
        public async Task CopyTable_BuildsInsertOfSharedColumns_ExecuteRunsIt()
        {
            db.Execute("Create Table CatCopySrc (ID int Identity(1,1), Name nvarchar(10), Age int, Extra int)\r\nInsert CatCopySrc (Name, Age, Extra) Values ('Ann', 30, 1), ('Bob', 40, 1)\r\n" +
                       "Create Table CatCopyDst (ID int Identity(1,1), Age int, Name nvarchar(10), Other int)");
            // CopyTable only builds SQL. It takes the columns both tables share, in the
            // destination's order (Age, Name), drops excluded names regardless of case ("id"
            // removes ID), and appends the where clause.
            Assert.Equal("\r\nInsert Into CatCopyDst (Age, Name)\r\nSelect Age, Name\r\nFrom CatCopySrc\r\nWhere \r\nAge > 35\r\n", await um.CopyTable("CatCopySrc", "CatCopyDst", new List<string> { "id" }, "Age > 35"));
            // A destination that does not exist yields an empty string rather than an exception.
            Assert.Equal("", await um.CopyTable("CatCopySrc", "CatNoTable", new List<string>()));
            // Only Bob passes Age > 35, and ID is excluded, so the destination's identity numbers
            // the copied row.
            await um.CopyTable_Execute("CatCopySrc", "CatCopyDst", new List<string> { "ID" }, "Age > 35");
            Assert.Equal(new[] { "40|Bob" }, Rows("Select Age, Name From CatCopyDst"));
        }

        [Fact]
        public async Task CheckDatabaseStatusStudentsTable_NeedsCheckRecord()
        {
            // Students is shared, so any CheckRecord row is removed first, and the check must then
            // throw this exact message.
            db.Execute("Delete Students Where Template = 'CheckRecord'");
            var e = await Assert.ThrowsAsync<Exception>(() => um.CheckDatabaseStatusStudentsTable());
            Assert.Equal("Error database data is not valid. Run GetStudents to correct this.", e.Message);
            // The inserted row carries Template, CPR and AD_Result values the check accepts, so
            // the second call completes without throwing.
            db.Execute("Insert Students (StudieNr, Template, CPR, AD_Result) Values ('cat.check', 'CheckRecord', 'CheckRecord', 'FinalSuccess')");
            await um.CheckDatabaseStatusStudentsTable();
            db.Execute("Delete Students Where StudieNr = 'cat.check'");
        }

        [Fact]
        public async Task DoesAnyTimeTableBlocksExist_NeedsCheckRecord()
        {
            // No matching row is expected beforehand. After a row with SkemaBegivenhed_ID
            // 'CheckRecord = FinalSuccess' is inserted the result is true, and the row is deleted
            // afterwards.
            Assert.False(await um.DoesAnyTimeTableBlocksExist());
            db.Execute("Insert SkemaBrikkerNewEntries (SkemaBegivenhed_ID) Values ('CheckRecord = FinalSuccess')");
            Assert.True(await um.DoesAnyTimeTableBlocksExist());
            db.Execute("Delete SkemaBrikkerNewEntries Where SkemaBegivenhed_ID = 'CheckRecord = FinalSuccess'");
        }

        [Fact]
        public async Task InsertPasswordIntoDB_SavesPassword_SamePasswordIsAccepted_OtherErrorsThrow()
        {
            um.EnCryptedKey = "UMS-Stand-In-Key";
            var when = new DateTime(2024, 5, 1, 12, 0, 0);
            // The password goes through CryptVBS under EnCryptedKey, then
            // EnCryptPasswordToDBString, before it is stored; GetDeCryptedPassword must return the
            // plain text.
            Assert.True(await um.InsertPasswordIntoDB("cat.pw", um.EnCryptPasswordToDBString(um.CryptVBS("Secret#1", um.EnCryptedKey)), when, um.SQLDBConnection, false, PasswordSystemsName.None));
            Assert.Equal("Secret#1", await um.GetDeCryptedPassword("cat.pw", true));
            // Storing the same password again for the same user also returns true.
            Assert.True(await um.InsertPasswordIntoDB("cat.pw", um.EnCryptPasswordToDBString(um.CryptVBS("Secret#1", um.EnCryptedKey)), when, um.SQLDBConnection, false, PasswordSystemsName.None));
            // A null user name must throw an Exception whose message names the @UserName
            // parameter.
            var e = await Assert.ThrowsAsync<Exception>(() => um.InsertPasswordIntoDB(null, "Secret#2", when, um.SQLDBConnection, false, PasswordSystemsName.None));
            Assert.Contains("@UserName", e.Message);
        }

        [Fact]
        public async Task GetMetadataAsync_MapsProcedureRows()
        {
            // Settings 701 gets two definitions: one whose DBField is a real Students column and
            // one, NoSuchColumn, that is not.
            db.Execute("Insert Students (StudieNr, PrimaryTemplate, PrimaryTemplateNumber, MobilePhone) Values ('cat.meta', 'Tpl', 4, '66666666')\r\n" +
                       "Insert MetaDataDefinitions (MetadataProgram, SettingsID, KeyName, ObjectName, DBField, StaticTextPre, Required) Values (0, 701, 'mobile', 'phone', 'MobilePhone', '+45 ', 1), (0, 701, 'other', 'x', 'NoSuchColumn', '', 0)");
            // Flattens each metadata item into one pipe-joined string; a null Template is shown as
            // "null".
            async Task<string[]> Metadata(string user) => (await um.GetMetadataAsync(new UMS.Metadata.MetadataOptions { Username = user, SettingsID = 701 }, um.SQLDBConnection))
                .Select(m => string.Join("|", m.DBField, m.FoundInTable, m.KeyName, m.ObjectName, m.Required, m.Upload, m.StaticTextPre, m.Value, m.Template ?? "null", m.TemplateNumber)).ToArray();
            // For a known user, the value comes from MobilePhone, Required 1 becomes True, and
            // Template and TemplateNumber come from the student's primary template fields. The
            // unknown column gets FoundInTable False and an empty value.
            Assert.Equal(new[] { "MobilePhone|True|mobile|phone|True|False|+45 |66666666|Tpl|4", "NoSuchColumn|False|other|x|False|False|||Tpl|4" }, await Metadata("cat.meta"));
            // For an unknown user, the definitions are still returned, with an empty value, a null
            // Template and TemplateNumber 0.
            Assert.Equal(new[] { "MobilePhone|True|mobile|phone|True|False|+45 ||null|0", "NoSuchColumn|False|other|x|False|False|||null|0" }, await Metadata("cat.nobody"));
        }

        [Fact]
        public async Task GetContactInfo_FromStudentsOrSmsNumbers_DefaultsWhenUnknown()
        {
            // cat.contact1 exists only in Students, and cat.contact2 only in
            // ActivitiesSMSPhoneNumbers, so each source is tested on its own.
            db.Execute("Insert Students (StudieNr, PrimaryTemplateNumber, TemplateNumber, MobilePhone, PrivateMail, NeverReceiveSMS) Values ('cat.contact1', 1, 1, '11111111', 'c1@example.com', 0)\r\n" +
                       "Insert ActivitiesSMSPhoneNumbers (UserName, PhoneNumber, Email, NeverReceiveSMS) Values ('cat.contact2', '22222222', 'c2@example.com', 1)");
            async Task<(string, string, bool)> Contact(string user) { var c = await um.GetContactInfo(user); return (c.PhoneNumber, c.Email, c.DeniedSMS); }
            Assert.Equal(("11111111", "c1@example.com", false), await Contact("cat.contact1"));
            Assert.Equal(("22222222", "c2@example.com", true), await Contact("cat.contact2"));
            // A user in neither table gets empty phone and mail and DeniedSMS true.
            Assert.Equal(("", "", true), await Contact("cat.nobody"));
        }

        [Fact]
        public void UserInfo_LoadsUserFromStudents()
        {
            db.Execute("Insert Students (StudieNr, FORNAVNE, EFTERNAVN, MobilePhone, WorkMail, Adresse, PostNummer, City, STARTDATO, SLUTDATO, NeverReceiveSMS, PicturePrivacySetting, UNILogin) " +
                       "Values ('cat.info1', 'Ida', 'Holm', '33333333', 'ida@school.example', 'Vej 1', '8000', 'Aarhus', '01-08-2020', '30-06-2023', 1, 2, 'idah')");
            // The constructor loads the user from Students at once.
            var u = new UserManagement.UserInfo(um.SQLDBConnection, "cat.info1");
            Assert.Equal(("cat.info1", "Ida", "Holm", "33333333", "ida@school.example", "Vej 1", "8000", "Aarhus"), (u.Username, u.FirstName, u.LastName, u.MobilePhone, u.WorkMail, u.Adress, u.ZipCode, u.City));
            // NeverReceiveSMS 1 reads as true, and PrivateMail, not set in the row, stays null.
            Assert.Equal((true, 2, "idah", (string)null), (u.NeverReceiveSMS, u.PicturePrivacySetting, u.UNILogin, u.PrivateMail));
            // The date strings are written day first, month second, and must be read that way.
            Assert.Equal((new DateTime(2020, 8, 1), new DateTime(2023, 6, 30)), (Convert.ToDateTime(u.StartDate), Convert.ToDateTime(u.EndDate)));
        }

        [Fact]
        public async Task SaveInfo_UpdatesStudentsAndSmsNumbers_ExportsOnlyOnRequest()
        {
            db.Execute("Insert Students (StudieNr, MobilePhone) Values ('cat.info2', '44444444')");
            // The surrounding spaces in PrivateMobilePhone are expected to be trimmed on save.
            var u = new UserManagement.UserInfo(um.SQLDBConnection, "cat.info2") { PrivateMobilePhone = " 55555555 ", PrivateMail = "new@example.com", NeverReceiveSMS = true, PicturePrivacySetting = 1 };
            await u.SaveInfo(u, um.SQLDBConnection, true);
            // Saving writes the private number into MobilePhone as well as PrivateMobilePhone.
            Assert.Equal(new[] { "55555555|55555555|new@example.com|True|1" }, Rows("Select MobilePhone, PrivateMobilePhone, PrivateMail, NeverReceiveSMS, PicturePrivacySetting From Students Where StudieNr = 'cat.info2'"));
            Assert.Equal(new[] { "55555555|new@example.com|True|1" }, Rows("Select PhoneNumber, Email, NeverReceiveSMS, PicturePrivacySetting From ActivitiesSMSPhoneNumbers Where UserName = 'cat.info2'"));
            // With the third argument true, an export row is written with the phone and mail.
            Assert.Equal(new[] { "55555555|new@example.com" }, Rows("Select PrivateMobilePhone, PrivateMail From ExportUserInfoToAdminSystems Where UserName = 'cat.info2'"));

            u.PrivateMail = "other@example.com";
            u.WorkMail = "work@example.com";
            // This save passes false for the third argument.
            await u.SaveInfo(u, um.SQLDBConnection, false);
            Assert.Equal(new[] { "other@example.com|work@example.com" }, Rows("Select PrivateMail, WorkMail From Students Where StudieNr = 'cat.info2'"));
            Assert.Equal(new[] { "other@example.com" }, Rows("Select Email From ActivitiesSMSPhoneNumbers Where UserName = 'cat.info2'"));
            // The export row still holds the earlier mail, because this save did not request an
            // export.
            Assert.Equal(new[] { "new@example.com" }, Rows("Select PrivateMail From ExportUserInfoToAdminSystems Where UserName = 'cat.info2'"));
        }
    }
}
