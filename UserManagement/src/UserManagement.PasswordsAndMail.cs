/*
 * Generates, stores and reads user passwords and sends notification mail. The list overload of
 * GeneratePassword loads each user's primary-template Students row and that template's password
 * settings. It then runs CreatePassword per user concurrently, one group at a time; the
 * single-user overload gives CreatePassword a one-row table built from its arguments.
 * CreatePassword picks the password source from the lowercased PasswordComboBox setting, and its
 * random branches store new values through SaveInitialPassword so later calls return them. Every
 * random pick goes through SecureRandomNext and the shared static generator. Mail methods resolve
 * an account, fill the MailAccounts cache once and send HTML mail via SendMailAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Data;
using System.Diagnostics;
using System.Security.Cryptography;
using UMS;
using UMS.Common;
using Microsoft.Data.SqlClient;
using System.Net.Mail;
using System.Net;
using UMS.Data.Controllers;

namespace UserManagement
{
    public partial class UserManagement
    {
        /// <summary>
        /// Shared by every random pick in this class through SecureRandomNext, which reads four
        /// bytes from it per draw.
        /// </summary>
        private static readonly RandomNumberGenerator SecureRandom = RandomNumberGenerator.Create();

        #region ////// ----------------------------------------------- Begin Password '
        /// <summary>
        /// Returns one (Username, password) pair per Students row found, and users with no
        /// primary-template row are left out of the result. Pairs are added as tasks finish, so
        /// their order need not follow UserNames. ResetPassword is passed unchanged to
        /// CreatePassword for every user.
        /// </summary>
        public async Task<List<KeyValuePair<string, string>>> GeneratePassword(List<string> UserNames, bool ResetPassword = false, SqlConnection LocalSQLDBConnection = null)
        {
            // Written by the concurrent per-user tasks, hence the lock around each Add in
            // ProcessOnePasswordTask.
            List<KeyValuePair<string, string>> Passwords = new List<KeyValuePair<string, string>>();
            DataSet TempDatasetUsers = null;            // Table med en variabel pr. bruger Login (Brugernavn)
            DataSet TempDatasetTemplates = null;        // Table med alle templates brugt i users som bliver loopet over

            // An empty list returns before any connection is opened or any query is run.
            if (UserNames.Count == 0)
                return Passwords;

            // A null argument means this method opens its own connection. Every later close is
            // guarded by LocalSQLDBConnection == null, so a connection supplied by the caller is
            // left open.
            var LocalSQLDBConnection2 = LocalSQLDBConnection ?? await Connect2SQLServerNoErrorHandlingAsync();

            #region '/// --------------------- Find alle templates i table Table (ud fra listen af brugerne der er parsed ind)
            // Fra settings hent alle de valgte password options
            // default is an empty password.

            SqlCommand SQLCommand = new SqlCommand(
                "\r\nSelect Distinct PrimaryTemplate, Fornavne As FirstName, IsNull(Efternavn, '') As SurName, StudieNr As Username, CPR, InitialPassword, IsNull(IDFromAdministrativeSystem, '') As IDFromAdministrativeSystem, Birthday " +
                "\r\nFrom Students" +
                "\r\nWhere" +
                "\r\n(TemplateNumber = PrimaryTemplateNumber)" +
                "\r\nAnd (StudieNr In (" + string.Join(", ", UserNames.Select(x => "'" + x.Replace("'", "''") + "'")) + "))" +                                     // Kun på brugere som skal ar ændret password
                "\r\nOrder By StudieNr, PrimaryTemplate\r\n" ,
                LocalSQLDBConnection2) { CommandTimeout = CommandTimeOut };
        
            // The query above keeps only rows whose TemplateNumber equals PrimaryTemplateNumber,
            // and quotes each user name with embedded single quotes doubled, so ab'c becomes
            // 'ab''c'. Fill is synchronous, so it is wrapped in Task.Run to keep this method
            // awaitable.
            TempDatasetUsers = new DataSet();
            SqlDataAdapter da = new SqlDataAdapter(SQLCommand);
            await Task.Run(() => da.Fill(TempDatasetUsers));  //// - - - - - - A S Y N C - - - - - -

            // With no matching rows, an own connection is closed first. A single-user call then
            // throws, while a multi-user call returns the empty list: ["u1"] throws, but ["u1",
            // "u2"] with neither found returns an empty list.
            if (TempDatasetUsers.Tables[0].Rows.Count == 0)
            {
                if (LocalSQLDBConnection == null)
                    LocalSQLDBConnection2.Close();

                if (UserNames.Count == 1)
                    throw new Exception("No record exists in students table where PrimaryTemplate = Template for this user.");

                return Passwords;
            }

            // Igennem hver variabel i users table og find alle unikke templates
            DataTable UniqueTemplatesInTableUsers = TempDatasetUsers.Tables[0].DefaultView.ToTable(true, new string[] { "PrimaryTemplate" });

            // Loads one settings row per distinct PrimaryTemplate. The left join keeps templates
            // that have no PasswordSettings row, and IsNull turns their missing settings into
            // empty text, zero or 'False'. CreatePassword then falls into the case that joins only
            // the pre-text and the post-text.
            SQLCommand = new SqlCommand(
                                "\r\nSelect Template" + 
                                "\r\n, IsNull(PasswordSettings.PasswordPreTextBox, '') As PasswordPreTextBox" + 
                                "\r\n, IsNull(PasswordSettings.PasswordComboBox, '') As PasswordComboBox" +
                                "\r\n, IsNull(PasswordSettings.PasswordPostTextBox, '') As PasswordPostTextBox" + 
                                "\r\n, IsNull(PasswordSettings.PasswordRandomCustom, '') As PasswordRandomCustom" + 
                                "\r\n, IsNull(PasswordSettings.PasswordRandomCustomLength, 0) As PasswordRandomCustomLength" + 
                                "\r\n" + 
                                "\r\n, IsNull(PasswordSettings.MinimumLength, 0) As MinimumLength" + 
                                "\r\n, IsNull(PasswordSettings.MaximumLength, 0) As MaximumLength" + 
                                "\r\n, IsNull(PasswordSettings.NewPasswordEverytime, 'False') As NewPasswordEverytime" + 
                                "\r\n" + 
                                "\r\n, IsNull(PasswordSettings.RequireUppercaseCount, 0) As RequireUppercaseCount" + 
                                "\r\n, IsNull(PasswordSettings.UppercaseChars, '') As UppercaseChars" + 
                                "\r\n, IsNull(PasswordSettings.RequireLowercaseCount, 0) As RequireLowercaseCount" + 
                                "\r\n, IsNull(PasswordSettings.LowercaseChars, '') As LowercaseChars" + 
                                "\r\n, IsNull(PasswordSettings.RequireDigitCount, 0) As RequireDigitCount" + 
                                "\r\n, IsNull(PasswordSettings.DigitChars, '') As DigitChars" + 
                                "\r\n, IsNull(PasswordSettings.RequireNonAlphanumericCount, 0) As RequireNonAlphanumericCount" + 
                                "\r\n, IsNull(PasswordSettings.NonAlphanumericChars, '') As NonAlphanumericChars" + 
                                "\r\n" + 
                                "\r\n, ConfigurationTable.FQDNAddUser" +
                                "\r\n, ConfigurationTable.PasswordSettings_ID" +
                                "\r\nFrom ConfigurationTable" +
                                "\r\nLeft Join PasswordSettings On PasswordSettings.ID = ConfigurationTable.PasswordSettings_ID" +
                                "\r\nWhere" +
                                "\r\n(Template In (" + string.Join(", ", UniqueTemplatesInTableUsers.AsEnumerable().Select(x => "'" + x["PrimaryTemplate"].ToString().Replace("'", "''") + "'")) + "))\r\n",
                                LocalSQLDBConnection2) {CommandTimeout = CommandTimeOut };
            da = new SqlDataAdapter(SQLCommand);
            TempDatasetTemplates = new DataSet();
            // A template named by a user but absent from ConfigurationTable leaves no row here,
            // which makes the First lookup in ProcessOnePasswordTask throw for that user.
            await Task.Run(() => da.Fill(TempDatasetTemplates));                             

            #endregion

            // Reused for each group and cleared before that group's tasks are added.
            List<Task> TaskList = new List<Task>();

            // Hver task i chunk
            var userRowChunks = ChunkifyDataTable(TempDatasetUsers.Tables[0], 100);

            // The finally block closes an own connection even when a task's exception escapes
            // Task.WhenAll.
            try
            {
                // Groups run one after another, and a group starts only after every task of the
                // previous group has completed.
                foreach (var userRowChunk in userRowChunks)
                {
                    TaskList.Clear();
                    foreach (var userRow in userRowChunk)
                    {
                        // Starting the task without awaiting it lets all rows of the group
                        // generate at the same time.
                        TaskList.Add(ProcessOnePasswordTask(userRow));
                    }

                    // If any task faults, WhenAll rethrows once the whole group has finished.
                    // Later groups are then skipped, and the partly filled list is never returned.
                    await Task.WhenAll(TaskList);
                }
            }
            finally
            {
                if (LocalSQLDBConnection == null)
                    LocalSQLDBConnection2.Close();
            }

            return Passwords;

            // ------ Nested method
            async Task ProcessOnePasswordTask(DataRow rowUsers)
            {
                // CreatePassword reads Table.Rows[0], so the row is copied into a table of its
                // own: Clone gives an empty table with the same columns, and ImportRow copies the
                // values. The settings row is found by a case-insensitive Template match, and
                // First throws InvalidOperationException when nothing matches.
                var userTable = rowUsers.Table.Clone();
                userTable.ImportRow(rowUsers);
                // The tasks run at the same time, so each saves through a connection of its own.
                var returnedstring = await CreatePassword(TempDatasetTemplates.Tables[0].AsEnumerable().First(x => x["Template"].ToString().Equals(rowUsers["PrimaryTemplate"].ToString(), StringComparison.OrdinalIgnoreCase)), userTable, ResetPassword);
                // List<T> does not support concurrent writers, and these tasks complete on pool
                // threads at the same time, so each Add is serialized.
                lock (Passwords)
                    Passwords.Add(new KeyValuePair<string, string>(rowUsers["Username"].ToString(), returnedstring));
            }

        }

        /// <summary>
        /// Single-user form: the user's values come from the arguments rather than from Students.
        /// The new password is saved over the same connection that looks up the template.
        /// </summary>
        public async Task<string> GeneratePassword(string UserName, string FirstName, string LastName, string CPR, string Birthday, string InitialPassword, string Template, 
            string IDFromAdministrativeSystem, bool ResetPassword, SqlConnection LocalSQLDBConnection = null)
        {
            var LocalSQLDBConnection2 = LocalSQLDBConnection ?? await Connect2SQLServerNoErrorHandlingAsync();

            string FQDNAddUser = "";
            DataTable PasswordDatatable = null;

            // Same settings columns as the bulk query, but for one template passed as a parameter.
            SqlCommand SQLCommand = new SqlCommand(
                                "\r\nSelect IsNull(PasswordSettings.PasswordPreTextBox, '') As PasswordPreTextBox" + 
                                "\r\n, IsNull(PasswordSettings.PasswordComboBox, '') As PasswordComboBox" +
                                "\r\n, IsNull(PasswordSettings.PasswordPostTextBox, '') As PasswordPostTextBox" + 
                                "\r\n, IsNull(PasswordSettings.PasswordRandomCustom, '') As PasswordRandomCustom" + 
                                "\r\n, IsNull(PasswordSettings.PasswordRandomCustomLength, 0) As PasswordRandomCustomLength" + 
                                "\r\n" + 
                                "\r\n, IsNull(PasswordSettings.MinimumLength, 0) As MinimumLength" + 
                                "\r\n, IsNull(PasswordSettings.MaximumLength, 0) As MaximumLength" + 
                                "\r\n, IsNull(PasswordSettings.NewPasswordEverytime, 'False') As NewPasswordEverytime" + 
                                "\r\n" + 
                                "\r\n, IsNull(PasswordSettings.RequireUppercaseCount, 0) As RequireUppercaseCount" + 
                                "\r\n, IsNull(PasswordSettings.UppercaseChars, '') As UppercaseChars" + 
                                "\r\n, IsNull(PasswordSettings.RequireLowercaseCount, 0) As RequireLowercaseCount" + 
                                "\r\n, IsNull(PasswordSettings.LowercaseChars, '') As LowercaseChars" + 
                                "\r\n, IsNull(PasswordSettings.RequireDigitCount, 0) As RequireDigitCount" + 
                                "\r\n, IsNull(PasswordSettings.DigitChars, '') As DigitChars" + 
                                "\r\n, IsNull(PasswordSettings.RequireNonAlphanumericCount, 0) As RequireNonAlphanumericCount" + 
                                "\r\n, IsNull(PasswordSettings.NonAlphanumericChars, '') As NonAlphanumericChars" + 
                                "\r\n" + 
                                "\r\n, ConfigurationTable.FQDNAddUser" +
                                "\r\n, ConfigurationTable.PasswordSettings_ID" +
                                "\r\nFrom ConfigurationTable" +
                                "\r\nLeft Join PasswordSettings On PasswordSettings.ID = ConfigurationTable.PasswordSettings_ID" +
                                "\r\nWhere " +
                                "\r\n(Template = @Template)\r\n",
                                LocalSQLDBConnection2) {CommandTimeout = CommandTimeOut }; 
            SQLCommand.Parameters.AddWithValue("@Template", Template);
            DataSet SettingsDataSet = new DataSet();
            SqlDataAdapter da = new SqlDataAdapter(SQLCommand);
            // Unlike the bulk path, Fill runs synchronously on the caller's thread.
            da.Fill(SettingsDataSet);          
            
            // An unknown template closes an own connection before throwing, because the
            // try/finally further down has not been entered yet.
            if (SettingsDataSet.Tables[0].Rows.Count == 0)
            {
                if (LocalSQLDBConnection == null)
                    LocalSQLDBConnection2.Close();

                throw new Exception("Template not found. Template = " + Template);
            }

            // Manuelt pasworde ---- Udfyld
            PasswordDatatable = new DataTable();
            // Column names match what CreatePassword reads. The default case reads the column
            // named by PasswordComboBox, so on this path only these seven columns can serve as a
            // source. Any other name fails in the DataRow indexer.
            PasswordDatatable.Columns.Add("FirstName", typeof(string));
            PasswordDatatable.Columns.Add("SurName", typeof(string));
            PasswordDatatable.Columns.Add("Username", typeof(string));
            PasswordDatatable.Columns.Add("CPR", typeof(string));
            PasswordDatatable.Columns.Add("Birthday", typeof(string));            
            PasswordDatatable.Columns.Add("IDFromAdministrativeSystem", typeof(string));

            // Sæt datatypen for initialpassword så der kan returneres null hvis indput ikke er angivet
            DataColumn Col = new DataColumn()
            { AllowDBNull = true, DataType = typeof(string), ColumnName = "InitialPassword" };
            // AllowDBNull lets DBNull stand for "no initial password". The random and
            // password-generator branches treat DBNull as a new user and generate a value.
            PasswordDatatable.Columns.Add(Col);

            // Indsæt nu det nye password i table datatable pt. en row
            var UserRow = PasswordDatatable.NewRow();
            UserRow["FirstName"] = FirstName;
            UserRow["SurName"] = LastName;
            UserRow["Username"] = UserName;
            UserRow["CPR"] = CPR;
            // Null or whitespace becomes DBNull, so the birthday option later throws "Birthday is
            // blank" instead of using blank text.
            if ((string.IsNullOrWhiteSpace(Birthday)) || (Birthday is null))
                UserRow["Birthday"] = DBNull.Value;
            else
                UserRow["Birthday"] = Birthday;
            // Blank input becomes DBNull. For example, "  " with a random option generates and
            // saves a new password rather than returning spaces.
            if ((string.IsNullOrWhiteSpace(InitialPassword)) || (InitialPassword is null))
                UserRow["InitialPassword"] = DBNull.Value;
            else
                UserRow["InitialPassword"] = InitialPassword;
            UserRow["IDFromAdministrativeSystem"] = IDFromAdministrativeSystem;
            PasswordDatatable.Rows.Add(UserRow);

            // get the password by the right method by the password type setting. Could be Birthday, CPR etc.
            string returnedstring;
            try
            {
                // Passing LocalSQLDBConnection2 lets SaveInitialPassword reuse this connection
                // instead of opening another.
                returnedstring = await CreatePassword(SettingsDataSet.Tables[0].Rows[0], PasswordDatatable, ResetPassword, LocalSQLDBConnection2);
            }
            finally
            {
                if (LocalSQLDBConnection == null)
                    LocalSQLDBConnection2.Close();
            }

            return returnedstring;

        }

        /// <summary>
        /// Builds one password from a settings row and Table.Rows[0], and no other row is read.
        /// Most branches wrap the source value in PasswordPreTextBox and PasswordPostTextBox. The
        /// random and generator branches may store the new value through SaveInitialPassword,
        /// passing LocalSQLDBConnection on, so a null here makes that save open its own connection.
        /// </summary>
        async Task<string> CreatePassword(DataRow Settings, DataTable Table, bool ResetPassword, SqlConnection LocalSQLDBConnection = null)
        {
            string Password;

            // Lowercasing makes the match case-insensitive against the lowercase case labels. The
            // default branch still uses the original text as a column name.
            switch (Settings["PasswordComboBox"].ToString().ToLower())
            {
                case "":
                    // With no source chosen, only the fixed texts are joined, which gives an empty
                    // password when both are empty.
                    Password = Settings["PasswordPreTextBox"].ToString() + Settings["PasswordPostTextBox"].ToString();
                    break;

                case "birthday":
                    // DBNull throws; any other value is used in its ToString form.
                    if (Table.Rows[0]["Birthday"] == DBNull.Value)
                        throw new Exception("Birthday is blank");
                    else
                        Password = Settings["PasswordPreTextBox"].ToString() + Table.Rows[0]["Birthday"]?.ToString() + Settings["PasswordPostTextBox"].ToString();
                    break;

                case "cpr-løbenummer":
                    // Needs at least ten characters and takes the four that start at index 6. With
                    // pre "x", post "!" and CPR "ABCDEFGHIJ", the result is "xGHIJ!".
                    if (Table.Rows[0]["CPR"].ToString().Length < 10)
                        throw new Exception("CPR data is not long enough. Must be atleast 10 characters.");
                    else
                        Password = $"{Settings["PasswordPreTextBox"]}{Table.Rows[0]["CPR"].ToString().Substring(6, 4)}{Settings["PasswordPostTextBox"]}";
                    break;

                case "uni-c initial password":                               // Skal svare til compare til den gemte
                    // Here the stored initial password is the source itself, so a missing or empty
                    // value is an error rather than a trigger to generate one.
                    if ((Table.Rows[0]["InitialPassword"] == DBNull.Value) || (Table.Rows[0]["InitialPassword"].ToString() == ""))
                        throw new Exception("No InitialPassword registered");
                    else
                        Password = Settings["PasswordPreTextBox"].ToString() + Table.Rows[0]["InitialPassword"]?.ToString() + Settings["PasswordPostTextBox"].ToString();
                    break;

                // A new value is made only when no initial password is stored, or on reset with
                // the every-time variant; otherwise the stored value is returned. For example,
                // "random custom" with a stored value returns that value even when ResetPassword
                // is true.
                case "random":
                case "random custom":
                case "random custom - every time":                

                    // Will only create a new password if its a new user and a new password is not generated in mergeinitialpassword (else it will end up returning a new password.
                    if ( (Table.Rows[0]["InitialPassword"] == DBNull.Value) || (ResetPassword && Settings["PasswordComboBox"].ToString().ToLower() == "random custom - every time") )
                    {

                        // Plain random uses a default PasswordOptions. The custom variants draw
                        // PasswordRandomCustomLength characters from PasswordRandomCustom, and a
                        // length below 1 leaves only the pre-text and the post-text.
                        if (Settings["PasswordComboBox"].ToString().ToLower() == "random")
                        {
                            PasswordOptions options = new PasswordOptions();
                            Password = Settings["PasswordPreTextBox"].ToString() + GeneratePassword(options) + Settings["PasswordPostTextBox"].ToString();
                        }
                        else
                        {
                            Password = Settings["PasswordPreTextBox"].ToString() + GenerateCustomPassword(Convert.ToInt32(Settings["PasswordRandomCustomLength"].ToString()), Settings["PasswordRandomCustom"].ToString()) + Settings["PasswordPostTextBox"].ToString();
                        }

                        // Saving also sets Students.InitialPassword, so the next call for this
                        // user finds a stored value and returns the same password.
                        await SaveInitialPassword(Convert.ToString(Table.Rows[0]["Username"]), Settings["FQDNAddUser"].ToString(), Password, LocalSQLDBConnection);
                    }
                    else
                    {
                        // The stored value already carries the pre-text and post-text, because the
                        // full wrapped string was saved, so nothing is added here.
                        Password = Convert.ToString(Table.Rows[0]["InitialPassword"]);
                    }
                    break;

                case "password generator":
                    // A stored value is reused unless ResetPassword is set.
                    if (Table.Rows[0]["InitialPassword"] != DBNull.Value && ResetPassword == false)
                    {
                        Password = Table.Rows[0]["InitialPassword"].ToString();
                    }
                    // Will only create a new password if its a new user and a new password is not generated in mergeinitialpassword (else it will end up returning a new password.
                    else if (Table.Rows[0]["InitialPassword"] == DBNull.Value || (ResetPassword == true && (bool)Settings["NewPasswordEverytime"]))
                    {
                        // Reached when no value is stored, or on reset when NewPasswordEverytime
                        // is set. A reset with that flag off drops to the last else and keeps the
                        // stored password. The casts need the columns to hold int and bool values,
                        // and otherwise throw InvalidCastException.
                        var options = new PasswordOptions()
                        {
                            MinimumLength = (int)Settings["MinimumLength"],
                            MaximumLength = (int)Settings["MaximumLength"],
                            RequireUppercaseCount = (int)Settings["RequireUppercaseCount"],
                            RequireLowercaseCount = (int)Settings["RequireLowercaseCount"],
                            RequireDigitCount = (int)Settings["RequireDigitCount"],
                            RequireNonAlphanumericCount = (int)Settings["RequireNonAlphanumericCount"]
                        };

                        // Only non-null character sets replace the PasswordOptions defaults.
                        if (Settings["LowercaseChars"] != DBNull.Value)
                            options.Lowercase = Settings["LowercaseChars"].ToString();

                        if (Settings["UppercaseChars"] != DBNull.Value)
                            options.Uppercase = Settings["UppercaseChars"].ToString();

                        if (Settings["DigitChars"] != DBNull.Value)
                            options.Digit = Settings["DigitChars"].ToString();

                        if (Settings["NonAlphanumericChars"] != DBNull.Value)
                            options.NonAlphanumeric = Settings["NonAlphanumericChars"].ToString();

                        // The password is generated first and wrapped afterwards, so the
                        // required-character counts apply only to the generated part, not to the
                        // fixed texts.
                        Password = GeneratePassword(options);
                        Password = Settings["PasswordPreTextBox"].ToString() + Password + Settings["PasswordPostTextBox"].ToString();

                        // Stored for the same reason as in the random branches, so later calls
                        // without a reset return this value.
                        await SaveInitialPassword(Table.Rows[0]["Username"].ToString(), Settings["FQDNAddUser"].ToString(), Password, LocalSQLDBConnection);
                    }
                    else
                    {
                        Password = Table.Rows[0]["InitialPassword"].ToString();
                    }
                    break;

                default:                                                                                                                // Alle andre er kolonner i Users table
                    // The raw setting text names a column of Table. A DBNull value becomes an
                    // empty string through ToString, so the result is then just the fixed texts.
                    Password = Settings["PasswordPreTextBox"].ToString() + Table.Rows[0][Settings["PasswordComboBox"].ToString()]?.ToString() + Settings["PasswordPostTextBox"].ToString();
                    break;
            };
            return Password;
        }

        /// <summary>
        /// Picks each character independently and uniformly from PasswordRandomCustom, so repeats
        /// are possible and a character listed twice is twice as likely. A length below 1 returns
        /// "" before the alphabet is checked. Length 4 with "ab" could give "abba".
        /// </summary>
        public string GenerateCustomPassword(int PasswordRandomCustomLength, string PasswordRandomCustom)
        {
            string Password = "";

            if (PasswordRandomCustomLength < 1)
                return "";

            // Whitespace-only alphabets are rejected, as well as null or empty ones.
            if (string.IsNullOrWhiteSpace(PasswordRandomCustom))
                throw new Exception("String containing the characters to use is blank");

            for (int i = 0; i < PasswordRandomCustomLength; i++)
            {
                Password += PasswordRandomCustom[SecureRandomNext(0, PasswordRandomCustom.Length)].ToString();
            }

            return Password;
        }

        /// <summary>
        /// Reads the Passwords row for UserName on the given connection or, when that is null, on
        /// the class connection SQLDBConnection. Neither connection is opened here, so it must
        /// already be open. A missing user either throws a UMSException with UserNotFound or
        /// returns "". Otherwise the stored text goes through DeCryptPasswordFromDBString.
        /// </summary>
        public async Task<string> GetDeCryptedPassword(string UserName, bool ThrowException, SqlConnection LocalSQLDBConnection = null)
        {
            SqlCommand SQLCommand = new SqlCommand("Select * from Passwords Where (UserName = @UserName)", LocalSQLDBConnection ?? SQLDBConnection) { CommandTimeout = CommandTimeOut };
            SQLCommand.Parameters.AddWithValue("@UserName", UserName);
            SqlDataReader myReader = await SQLCommand.ExecuteReaderAsync();

            if (myReader.HasRows == false)
            {
                myReader.Close();

                if (ThrowException)
                    throw new UMSException("User not found", null, UMSExceptionCode.UserNotFound);
                else
                    return "";
            }

            // Only the first matching row is used.
            myReader.Read();
            var Password = myReader["Password"].ToString();
            myReader.Close();

            return DeCryptPasswordFromDBString(Password);
        }

        /// <summary>
        /// Runs three statements in one batch: delete the user's old row, insert the new one, and
        /// copy the value into Students.InitialPassword. Deleting first keeps repeated saves from
        /// adding more rows for the same UserName.
        /// </summary>
        public async Task SaveInitialPassword(string UserName, string Domain, string Password, SqlConnection LocalSQLDBConnection = null)
        {
            var LocalSQLDBConnection2 = LocalSQLDBConnection ?? await Connect2SQLServerNoErrorHandlingAsync();

            SqlCommand cmd = new SqlCommand("" +
            "\r\nDelete UserInitialPasswords Where (UserName = @UserName)" +
            "\r\nInsert Into UserInitialPasswords (UserName, Domain, Password) Values (@UserName, @Domain, @Password)" +
            "\r\nUpdate Students Set InitialPassword = @Password Where (StudieNr = @UserName)\r\n"
            , LocalSQLDBConnection2) { CommandTimeout = CommandTimeOut };
            cmd.Parameters.AddWithValue("@UserName", UserName);
            cmd.Parameters.AddWithValue("@Domain", Domain);
            cmd.Parameters.AddWithValue("@Password", Password);

            try
            {
                await cmd.ExecuteNonQueryAsync();
            }
            finally
            {
                if (LocalSQLDBConnection == null)
                    LocalSQLDBConnection2.Close();
            }
        }

        /// <summary>
        /// Always uses its own connection, which the using block disposes. Removes the saved row,
        /// then clears Students.InitialPassword, except when the user's primary template uses the
        /// initial-password option. That option reads InitialPassword as its source and throws when
        /// it is missing.
        /// </summary>
        public async Task DeleteSavedInitialPassword(string UserName)
        {
            using (SqlConnection LocalSQLDBConnection = await Connect2SQLServerNoErrorHandlingAsync())
            {
                SqlCommand cmd = new SqlCommand(
                "\r\nDelete UserInitialPasswords Where (UserName = @UserName)\r\n" +
                "\r\nUpdate Students Set InitialPassword = Null " +
                "\r\nFrom Students" +
                "\r\nJoin ConfigurationTable On ConfigurationTable.Number = Students.PrimaryTemplateNumber" +
                "\r\nLeft Join PasswordSettings On PasswordSettings.ID = ConfigurationTable.PasswordSettings_ID" +
                "\r\nWhere" +
                "\r\n(IsNull(PasswordSettings.PasswordComboBox, '') <> 'UNI-C Initial password')" +
                "\r\nAnd (StudieNr = @UserName)\r\n"
                , LocalSQLDBConnection)
                {
                    CommandTimeout = CommandTimeOut
                };
                cmd.Parameters.AddWithValue("@UserName", UserName);
                await cmd.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Saves a password change through the stored procedure SPSavePasswordChange on the
        /// caller's connection, which must be open. A SQL error whose message contains "password
        /// was the same" is logged when Write2Log is set and then swallowed. Any other SQL error is
        /// logged and rethrown as a plain Exception. The method returns true whenever it returns.
        /// </summary>
        public async Task<bool> InsertPasswordIntoDB(string UserName, string Password, DateTime PwdChangedDato, SqlConnection NewSQLConnection, bool Write2Log, PasswordSystemsName IgnoreSystemName)
        {
            try
            {
                string IgnoreSystemDescription = EnumHelper.GetEnumDescription(IgnoreSystemName);

                // Undgå at Enum = 0 bliver til IgnoreSystemDescription = "None"
                if (IgnoreSystemName == PasswordSystemsName.None)
                    IgnoreSystemDescription = "";

                // Create the Command and Parameter objects.
                SqlCommand cmd = new SqlCommand("SPSavePasswordChange")
                {
                    CommandType = CommandType.StoredProcedure,
                    Connection = NewSQLConnection,
                    CommandTimeout = 60
                };

                cmd.Parameters.Add(new SqlParameter("@UserName", SqlDbType.NVarChar, 50));
                cmd.Parameters.Add(new SqlParameter("@Password", SqlDbType.NVarChar, 100));
                cmd.Parameters.Add(new SqlParameter("@ChangedDateTime", SqlDbType.DateTime));
                cmd.Parameters.Add(new SqlParameter("@IgnoreSystemName", SqlDbType.NVarChar, 100));

                cmd.Parameters["@UserName"].Value = UserName;
                cmd.Parameters["@Password"].Value = Password;
                // The date is passed as the string from ConvertDateToSQLDefaultString. The
                // DateTime-typed parameter converts it when the command executes, so that string
                // must read as a date.
                cmd.Parameters["@ChangedDateTime"].Value = ConvertDateToSQLDefaultString(PwdChangedDato);
                cmd.Parameters["@IgnoreSystemName"].Value = IgnoreSystemDescription;                    

                await cmd.ExecuteNonQueryAsync();
                cmd.Dispose();
            }
            catch (SqlException ex)
            {
                // Only the first error is examined, because the loop either breaks or throws on
                // it. An empty Errors collection falls through, and the method returns true.
                foreach (SqlError Err in ex.Errors)
                {
                    // Hvis User can't use the same password
                    if (Err.Message.ToLower().Contains("password was the same"))
                    {
                        if (Write2Log)
                            Write2LogFile("(" + GetActualAsyncMethodName() + ") Username = " + UserName, Err.Message, false);

                        break;
                    }
                    else
                    {
                        if (Write2Log)
                            Write2LogFile("(" + GetActualAsyncMethodName() + ") SQL error - Set user password. Username = " + UserName, Err.Message, true);

                        // Only the message and inner exception carry over, so callers do not
                        // receive the SQL error number or the Errors list.
                        if (ex.InnerException != null)
                            throw new Exception(ex.Message, ex.InnerException);
                        else
                            throw new Exception(ex.Message);
                    }

                }
            }

            return true;
        }
        #endregion ////// ----------------------------------------------- End Password -----------------------------------------------

        #region ////// ----------------------------------------------- PasswordCalc -----------------------------------------------
        /// <summary>
        /// Builds a password of random length with guaranteed counts per character class. Distinct
        /// positions are drawn without replacement for each required class, and the remaining
        /// positions are filled from opts.allChars. For example, length 8 with one uppercase and
        /// one digit reserves two different positions; the other six take any character from
        /// allChars.
        /// </summary>
        public string GeneratePassword(PasswordOptions opts)
        {
            int requiredLength = opts.MinimumLength;

            // When MinimumLength < MaximumLength, the length is uniform over Minimum..Maximum
            // inclusive: with 8 and 12, SecureRandomNext(7, 12) returns 7 to 11, and +1 gives 8 to
            // 12. Otherwise MinimumLength is used and MaximumLength is ignored.
            if (opts.MinimumLength < opts.MaximumLength)
                requiredLength = SecureRandomNext(opts.MinimumLength - 1, opts.MaximumLength) + 1;

            var requiredCharactersCount = opts.RequireLowercaseCount + opts.RequireUppercaseCount + opts.RequireDigitCount + opts.RequireNonAlphanumericCount;

            // The required classes must fit in the length: length 6 with 2+2+2+1 required
            // characters throws.
            if (requiredLength < requiredCharactersCount)
                throw new ArgumentException(string.Format("Required length {0} is lower than required count {1}", requiredLength, requiredCharactersCount));

            string password = "";

            // Pool of free positions 0..length-1. Each reservation removes one position, so no
            // position serves two classes.
            List<int> AllPositionArray = new List<int>();
            for (int i = 0; i < requiredLength; i++)
            {
                AllPositionArray.Add(i);
            }

            List<int> UpperCharsArray = new List<int>();
            // The total required count is at most the length, so the pool never runs empty during
            // these draws.
            for (int j = 0; j < opts.RequireUppercaseCount; j++)
            {
                UpperCharsArray.Add(PasswordGetRandomValue(AllPositionArray));
            }

            List<int> LowerCharsArray = new List<int>();
            for (int j = 0; j < opts.RequireLowercaseCount; j++)
            {
                LowerCharsArray.Add(PasswordGetRandomValue(AllPositionArray));
            }

            List<int> DigitsArray = new List<int>();
            for (int j = 0; j < opts.RequireDigitCount; j++)
            {
                DigitsArray.Add(PasswordGetRandomValue(AllPositionArray));
            }

            List<int> NonAlphanumericCharsArray = new List<int>();
            for (int j = 0; j < opts.RequireNonAlphanumericCount; j++)
            {
                NonAlphanumericCharsArray.Add(PasswordGetRandomValue(AllPositionArray));
            }

            // The reserved position sets are disjoint, so the order of these checks never changes
            // the result.
            for (int pos = 0; pos < requiredLength; pos++)
            {
                if (LowerCharsArray.Contains(pos))
                {
                    password += PasswordGetRandomChar(opts.Lowercase);
                }
                else if (UpperCharsArray.Contains(pos))
                {
                    password += PasswordGetRandomChar(opts.Uppercase);
                }
                else if (DigitsArray.Contains(pos))
                {
                    password += PasswordGetRandomChar(opts.Digit);
                }
                else if (NonAlphanumericCharsArray.Contains(pos))
                {
                    password += PasswordGetRandomChar(opts.NonAlphanumeric);
                }                    
                else
                {
                    password += PasswordGetRandomChar(opts.allChars);
                }                
            }
            return password;
        }

        /// <summary>
        /// Picks one character uniformly. The string must not be empty, because reading index 0 of
        /// an empty array throws.
        /// </summary>
        private string PasswordGetRandomChar(string fullString)
        {
            return fullString.ToCharArray()[SecureRandomNext(0, fullString.Length)].ToString();
        }

        /// <summary>
        /// Removes the chosen entry, so repeated calls sample without replacement. The list must be
        /// non-empty.
        /// </summary>
        private int PasswordGetRandomValue(List<int> posArray)
        {
            int pos = SecureRandomNext(0, posArray.Count);
            int val = posArray[pos];
            posArray.RemoveAt(pos);
            return val;
        }

        /// <summary>
        /// Returns a uniform value in [minValue, maxValue), or minValue when that range is empty.
        /// </summary>
        private int SecureRandomNext(int minValue, int maxValue)
        {
            if (maxValue <= minValue)
                return minValue;

            // The long subtraction keeps wide ranges from overflowing int: minValue int.MinValue
            // with maxValue int.MaxValue gives a range of 4294967295.
            uint range = (uint)((long)maxValue - minValue);
            // Rejection sampling: limit is the largest multiple of range not above uint.MaxValue,
            // and draws at or above it are retried so every remainder is equally likely. With
            // range 10, uint.MaxValue % 10 is 5, so limit is 4294967290 and the six values
            // 4294967290..4294967295 are redrawn.
            uint limit = uint.MaxValue - (uint.MaxValue % range);
            byte[] buffer = new byte[4];
            uint value;
            do
            {
                SecureRandom.GetBytes(buffer);
                value = BitConverter.ToUInt32(buffer, 0);
            }
            while (value >= limit);

            // value % range is below range, so the sum fits back into an int inside [minValue,
            // maxValue).
            return (int)(minValue + (long)(value % range));
        }

        #endregion ////// ----------------------------------------------- PasswordCalc -----------------------------------------------

        #region ////// ----------------------------------------------- Mail -------------------------------------------------------------
        /// <summary>
        /// Sends to the account that Table_DatabaseInformation.GlobalMailAddress names, provided
        /// that account has a sender, a recipient and a server set. Does nothing for a blank body,
        /// or when SQLDBConnection is missing or not open. Send failures are logged rather than
        /// thrown, because ThrowError is false.
        /// </summary>
        public async Task SendGlobalErrorMail(string MailSubject, string MailBody)
        {
            if (string.IsNullOrWhiteSpace(MailBody))
                return;

            if (SQLDBConnection == null || SQLDBConnection.State != ConnectionState.Open)
                return;

            SqlCommand MailAccountCmd = new SqlCommand(
                "\r\nSelect MailAccounts.Mail_ID As ID" +
                "\r\nFrom Table_DatabaseInformation"+ 
                "\r\nJoin MailAccounts On (Table_DatabaseInformation.GlobalMailAddress = MailAccounts.Mail_ID)" +
                "\r\nWhere" +
                "\r\n(IsNull(MailAccountFrom, '') <> '')" +
                "\r\nAnd (IsNull(MailAccountTo, '') <> '')" +
                "\r\nAnd (IsNull(MailAccountMailServer, '') <> '')\r\n", SQLDBConnection);

            using (var myReader = await MailAccountCmd.ExecuteReaderAsync())
            {
                // Only the first account row is used.
                if (myReader.HasRows)
                {
                    myReader.Read();
                    // The account list is loaded only while MailAccounts is null and is reused
                    // afterwards. First throws if the ID from the query is not in that list.
                    MailAccounts ??= await GetMailAccounts();
                    MailAccount CurrentMailAccount = MailAccounts.First(x => x.ID == (int)myReader["ID"]);

                    await SendMailAsync(CurrentMailAccount.MailAccountFrom, CurrentMailAccount.MailAccountTo, MailSubject, MailBody, CurrentMailAccount.MailServer, CurrentMailAccount.MailServerUserName, CurrentMailAccount.MailServerPassword, CurrentMailAccount.PortNumber, CurrentMailAccount.UseSSL, false);
                }
            }
        }

        /// <summary>
        /// Only send mail if particular mail template setting exist in database
        /// </summary>
        /// <param name="TemplateName"></param>
        /// <param name="MailSubject"></param>
        /// <param name="MailBody"></param>
        /// <returns></returns>
        public async Task SendStatusMail(string TemplateName, string MailSubject, string MailBody)
        {
            // A blank body, or a missing or closed class connection, ends the call without sending
            // and without an error.
            if (string.IsNullOrWhiteSpace(MailBody))
                return;

            if (SQLDBConnection == null || SQLDBConnection.State != ConnectionState.Open)
                return;

            SqlCommand MailAccountCmd = new SqlCommand(
                "\r\nSelect MailAccounts.Mail_ID As ID" +
                "\r\nFrom ConfigurationTable" +
                "\r\nJoin MailAccounts On(ConfigurationTable.Mail_ID = MailAccounts.Mail_ID)" +
                "\r\nWhere" +
                "\r\n(IsNull(MailAccountFrom, '') <> '')" +
                "\r\nAnd (IsNull(MailAccountTo, '') <> '')" +
                "\r\nAnd (IsNull(MailAccountMailServer, '') <> '')" +
                "\r\nAnd (Template = @TemplateName)\r\n", SQLDBConnection) { CommandTimeout = CommandTimeOut };
            // A null TemplateName becomes DBNull, and Template = NULL matches no row, so no mail
            // is sent.
            MailAccountCmd.Parameters.AddWithValue("@TemplateName", (object)TemplateName ?? DBNull.Value);

            using (var myReader = await MailAccountCmd.ExecuteReaderAsync())
            {
                if (myReader.HasRows)
                {
                    myReader.Read();
                    MailAccounts ??= await GetMailAccounts();
                    MailAccount CurrentMailAccount = MailAccounts.First(x => x.ID == (int)myReader["ID"]);

                    await SendMailAsync(CurrentMailAccount.MailAccountFrom, CurrentMailAccount.MailAccountTo, MailSubject, MailBody, CurrentMailAccount.MailServer, CurrentMailAccount.MailServerUserName, CurrentMailAccount.MailServerPassword, CurrentMailAccount.PortNumber, CurrentMailAccount.UseSSL, false);
                }
            }                   
        }

        /// <summary>
        /// Sends one HTML message over SMTP, and a missing body, server, recipient or sender ends
        /// the call quietly. With ThrowError false, a failure inside the send block goes to the log
        /// file when UseLogFile is set, otherwise to objEventLog, and the call returns normally.
        /// Errors while building the MailMessage, such as a malformed address, happen outside the
        /// try and always propagate.
        /// </summary>
        public async Task SendMailAsync(string FromUser, string ToUser, string MessageSubject, string MessageBody, string MailServer, string MailUserName, string MailPassword, int PortNumber, bool UseSSL, bool ThrowError)
        {
            if (string.IsNullOrWhiteSpace(MessageBody) || string.IsNullOrWhiteSpace(MailServer) || string.IsNullOrWhiteSpace(ToUser) || string.IsNullOrWhiteSpace(FromUser))
                return;

            // Newlines become <br> because the body is sent as HTML. A break tag already followed
            // by a newline is collapsed first, so the last replace does not double it: "a<br>" +
            // NewLine + "b" becomes "a<br>b", not "a<br><br>b". The "<br />" and "</br>" forms are
            // also turned into "<br>".
            MessageBody = MessageBody.Replace("<br>" + Environment.NewLine, "<br>");
            MessageBody = MessageBody.Replace("<br />" + Environment.NewLine, "<br>");
            MessageBody = MessageBody.Replace("</br>" + Environment.NewLine, "<br>");
            MessageBody = MessageBody.Replace(Environment.NewLine, "<br>");

            // MailMessage rejects a subject that contains CR or LF, so all line breaks are
            // stripped; "Line1\r\nLine2" becomes "Line1Line2".
            MessageSubject = MessageSubject.Replace(Environment.NewLine, "").Replace("\n", "").Replace("\r", "").Replace(Environment.NewLine, "");

            // using var disposes the message and the client when the method ends, after the
            // awaited send.
            using var myMessage = new MailMessage(FromUser, ToUser, MessageSubject, MessageBody);
            using var mySender = new SmtpClient();
            myMessage.IsBodyHtml = true;               // Set mail to html format

            try
            {
                mySender.Port = PortNumber;
                mySender.EnableSsl = UseSSL;
                // Credentials are always set, even when the user name and password are empty.
                mySender.Credentials = new NetworkCredential(MailUserName, MailPassword);
                mySender.Host = MailServer;
                mySender.DeliveryMethod = SmtpDeliveryMethod.Network;

                await mySender.SendMailAsync(myMessage);
            }


            catch (Exception ex)
            {
                // throw; rethrows the original exception with its stack trace intact.
                if (ThrowError)
                    throw;
                else
                {
                    // The inner exception's message is added only when it exists and differs from
                    // the outer message.
                    if (UseLogFile)
                        Write2LogFile("(" + System.Reflection.MethodBase.GetCurrentMethod().Name + ") Error", ex.Message + (ex.InnerException is null ? "" : (ex.InnerException.Message != ex.Message ? Environment.NewLine + "InnerException = " + ex.InnerException.Message : "")), false);
                    else
                        objEventLog.WriteEntry("(" + System.Reflection.MethodBase.GetCurrentMethod().Name + ") " + ScriptName + " Error" + Environment.NewLine + ex.Message + (ex.InnerException is null ? "" : (ex.InnerException.Message != ex.Message ? Environment.NewLine + "InnerException = " + ex.InnerException.Message : "")), EventLogEntryType.Error);
                }

            }
        }

        #endregion ////// ----------------------------------------------- Mail -------------------------------------------------------------
    }
}
