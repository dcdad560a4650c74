/*
 * Reads user, contact and metadata records from SQL Server tables such as Students, resolves mail
 * senders and domain connections through the directory, builds a remote PowerShell session script,
 * and splits tables or lists into fixed-size chunks. Most database methods open their own
 * connection through Connect2SQLServerNoErrorHandlingAsync and dispose it through a using block.
 * GetUserInformation and GetValueFromStudentsTable use the shared SQLDBConnection, and
 * GetMetadataAsync uses the connection it is given. Text values go into SQL text with their quotes
 * doubled; GetPhoneNumber binds a parameter instead. GetValueFromStudentsTable keeps loaded query
 * results in valuesFromTable under a static lock so that later calls with the same settings reuse
 * them.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Permissions;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Utilities;
using SqlClient = Microsoft.Data.SqlClient;

namespace UserManagement
{
    public partial class UserManagement
    {
        /// <summary>
        /// Guards the check-then-add on the valuesFromTable cache in GetValueFromStudentsTable.
        /// Because the lock is static, lookups are serialized across all instances, so two threads
        /// cannot both miss and both add the same query.
        /// </summary>
        private static readonly object GetValueFromStudentsTableLock = new object();

        /// <summary>
        /// Returns the codes of the non-empty HTML columns for one ActivitiesWebMergeLists row,
        /// falling back to {"1"} when no row exists or when both columns are empty.
        /// </summary>
        public async Task<string[]> GetITRuleLanguages(int ID)
        {
            using (var LocalSQLDBConnection = await Connect2SQLServerNoErrorHandlingAsync(""))
            {
                // ID is an int, so the concatenated text can only hold digits and an optional
                // minus sign.
                var SQLCmd = new SqlClient.SqlCommand("Select * From ActivitiesWebMergeLists Where (ID = " + ID.ToString() + ")", LocalSQLDBConnection);
                SQLCmd.CommandTimeout = CommandTimeOut;

                var ITRuleLanguages = "";
                var reader = await SQLCmd.ExecuteReaderAsync();
                if (!reader.HasRows)
                {
                    reader.Close();
                    return new string[] { "1" };
                }

                // Only the first matching row is read; any further rows are ignored.
                reader.Read();

                // A DBNull value converts to "", so a NULL column counts as empty here just as an
                // empty string does.
                if (reader["HTMLCode"].ToString() != "")
                    ITRuleLanguages += "1,";
                if (reader["HTMLCodeDK"].ToString() != "")
                    ITRuleLanguages += "0,";

                reader.Close();

                // Each code is added with a trailing comma. For example, with both columns filled
                // the text is "1,0,", the last character is cut off to give "1,0", and the split
                // returns ["1","0"].
                if (!String.IsNullOrWhiteSpace(ITRuleLanguages))
                {
                    ITRuleLanguages = ITRuleLanguages.Substring(0, ITRuleLanguages.Length - 1);
                    return ITRuleLanguages.Split(',');
                }
            }

            return new string[] { "1" };
        }

        /// <summary>
        /// Looks up a user's primary mail address in the directory, binding with the service
        /// account stored for the domain. Returns "" when no account is configured for the domain
        /// or when the lookup raises UMSException.
        /// </summary>
        public string GetEMailFromAD(string UserName, string Domain, Utilities.AD AD_WEB)
        {
            var Email = "";
            // The domain match ignores case, so any casing of a configured domain name finds the
            // same service account.
            var domainAccount = UserManagement.DomainAccounts.FirstOrDefault(x => x.Domain.Equals(Domain, StringComparison.OrdinalIgnoreCase));
            if (domainAccount == null)
                return Email;

            // Only UMSException is caught and logged as Information; any other exception from
            // binding or from the lookup reaches the caller.
            try
            {
                using (var entry = new System.DirectoryServices.DirectoryEntry(@"LDAP://" + domainAccount.Domain, domainAccount.Domain + @"\" + domainAccount.Username, domainAccount.Password))
                    Email = AD_WEB.GetPrimaryMailAdressNew(UserName, entry);
            }
            catch (UMS.UMSException)
            {
                objEventLog.WriteEntry("User " + UserName + " does not exist in domain: " + Domain, EventLogEntryType.Information);
            }
            return Email;
        }

        /// <summary>
        /// Picks the From address for outgoing mail. For the SMTP server provider this is the
        /// server login name. For any other provider it is FromUser, turned into an address either
        /// directly or through a directory lookup when AD is given.
        /// </summary>
        public string ReturnMailSenderBasedOnMailProvider(UMS.Common.MailProvider MailProvider, string MailServerUserName, string Domain, string FromUser = null, Utilities.AD AD = null)
        {
            // Setting sender e-mail adress 
            if (MailProvider == UMS.Common.MailProvider.SMTPServer)
            {
                return MailServerUserName;
            }
            else
            {
                // A missing sender gives "" rather than a partial address.
                if (String.IsNullOrWhiteSpace(FromUser))
                    return "";

                if (AD == null)
                {
                    // An account name a with domain d becomes a@d. When the domain already starts
                    // with "@", it is appended unchanged, so a with @d also becomes a@d and no
                    // second "@" appears.
                    if (!FromUser.Contains("@"))
                    {
                        if (!Domain.StartsWith("@"))
                            FromUser = FromUser + "@" + Domain;
                        else
                            // FromUser er ikke nogen valid e-mail adresse. Vi må derfor skabe den ud fra vores system.
                            FromUser += Domain;
                    }
                    return FromUser;
                }
                else
                {
                    // Any part from "@" onward is removed so that the directory lookup receives
                    // only the account name.
                    if (FromUser.Contains("@"))
                        FromUser = FromUser.Substring(0, FromUser.IndexOf("@"));

                    string ADMail = GetEMailFromAD(FromUser, Domain, AD);
                    // The directory lookup returns "" when nothing is found, so the fallback then
                    // builds the address from the account name and the domain.
                    if (ADMail != "")
                        FromUser = ADMail;
                    // This runs after the lookup, so a found address, which contains "@", passes
                    // through unchanged. Only a failed lookup takes this branch and rebuilds the
                    // address from the account name and domain.
                    if (!FromUser.Contains("@"))
                    {
                        if (!Domain.StartsWith("@"))
                            FromUser = FromUser + "@" + Domain;
                        else
                            // FromUser er ikke nogen valid e-mail adresse. Vi må derfor skabe den ud fra vores system.
                            FromUser += Domain;
                    }
                    return FromUser;
                }
            }
        }

        /// <summary>
        /// Makes a value fit inside a single-quoted PowerShell string by doubling the ASCII
        /// apostrophe and the typographic single quotes, which PowerShell also treats as quote
        /// characters. The "$0$0" replacement writes each matched character twice, so a'b becomes
        /// a''b. A null value becomes "".
        /// </summary>
        private static string EscapePowerShellLiteral(string value)
        {
            return Regex.Replace(value ?? "", "['\u2018\u2019\u201A\u201B]", "$0$0");
        }

        /// <summary>
        /// Doubles apostrophes so the value can sit inside a T-SQL string literal. Convert.ToString
        /// turns a null object into "".
        /// </summary>
        private static string EscapeSqlLiteral(object value)
        {
            return Convert.ToString(value).Replace("'", "''");
        }

        /// <summary>
        /// Builds a PowerShell script that opens a remote session at the given URL's ocspowershell
        /// endpoint and imports it. Credentials are included only when a user name is given.
        /// </summary>
        public string BuildSkypeConnectionString(string UserName, string Password, string Domain, string URL)
        {
            string CredVariable = " -Credential $ConnectionCred";
            StringBuilder Code = new StringBuilder();

            if (!String.IsNullOrWhiteSpace(Domain))
                Domain += @"\";

            if (!String.IsNullOrWhiteSpace(UserName))
            {
                Code.Append(
                "\r\n" + @"$password = ConvertTo-SecureString -String '" + EscapePowerShellLiteral(Password) + @"' -AsPlainText -Force" + "\r\n" +
                @"$ConnectionCred = New-Object -typename System.Management.Automation.PSCredential -argumentlist '" + EscapePowerShellLiteral(Domain + UserName) + @"', $Password" + "\r\n"
                );
            }
            else
            {
                // Without a user name, no credential lines are written and the -Credential switch
                // is dropped, so the session uses the identity the script runs under.
                CredVariable = "";
            }

            if (!URL.ToLower().StartsWith(@"http://") && !URL.ToLower().StartsWith(@"https://"))
                URL = @"Http://" + URL;
            if (!URL.EndsWith(@"/"))
                URL += @"/";

            // When the session cannot be created, the script exits before changing the execution
            // policy or importing commands.
            Code.Append(
                "\r\n$Session = New-PSSession -ConnectionUri '" + EscapePowerShellLiteral(URL + "ocspowershell") + "' -AllowRedirection" + CredVariable + @"
If ($Session -eq $null){exit}
set-ExecutionPolicy remotesigned -Force
Import-PSSession $Session -AllowClobber -DisableNameChecking
");

            return Code.ToString();
        }

        /// <summary>
        /// Runs SP_Get_MetaDataNew on the connection it is given and maps each returned row to a
        /// Metadata object. Returns an empty list when the procedure returns no rows.
        /// </summary>
        public async Task<List<UMS.Metadata.Metadata>> GetMetadataAsync(UMS.Metadata.MetadataOptions Options, SqlClient.SqlConnection SQLDBConnection)
        {
            // The program id and SettingsID go in unquoted as numbers. The text options go in as
            // quoted literals with their apostrophes doubled, in the order the procedure expects
            // them.
            SqlClient.SqlCommand SQLCmd = new SqlClient.SqlCommand()
            {
                CommandText = String.Format("Exec SP_Get_MetaDataNew {0}, '{1}', '{2}', '{3}', '{4}', {5}", (int)Options.MetadataProgram, EscapeSqlLiteral(Options.Username), EscapeSqlLiteral(Options.JoinValues), EscapeSqlLiteral(Options.Separator), Options.SQLSentence.Replace("'", "''"), Options.SettingsID),
                Connection = SQLDBConnection,
                CommandType = CommandType.Text,
                CommandTimeout = CommandTimeOut
            };

            DataSet TempDataset = new DataSet();
            SqlClient.SqlDataAdapter TempDa = new SqlClient.SqlDataAdapter(SQLCmd);
            // The synchronous Fill runs on a thread-pool thread so that the caller is not blocked
            // while the data is read.
            await Task.Run(() =>
            {
                TempDa.Fill(TempDataset);
            });

            // Tables[0] assumes the procedure always returns at least one result set.
            if (TempDataset.Tables[0].Rows.Count != 0)
            {
                var Metadata = new List<UMS.Metadata.Metadata>();

                foreach (DataRow Row in TempDataset.Tables[0].Rows)
                {
                    // The bool columns are cast directly, so they must not be NULL. Template
                    // becomes null and TemplateNumber becomes 0 when their columns are DBNull.
                    var MetadataItem = new UMS.Metadata.Metadata()
                    {
                        DBField = Row["DBField"].ToString(),
                        FoundInTable = (bool)Row["FoundInTable"],
                        KeyName = Row["KeyName"].ToString(),
                        ObjectName = Row["ObjectName"].ToString(),
                        Required = (bool)Row["Required"],
                        Upload = (bool)Row["Upload"],
                        StaticTextPost = Row["StaticTextPost"].ToString(),
                        StaticTextPre = Row["StaticTextPre"].ToString(),
                        Value = Row["Value"].ToString(),
                        Template = Row["Template"] == DBNull.Value ? null : Row["Template"].ToString(),
                        TemplateNumber = Row["TemplateNumber"] == DBNull.Value ? 0 : (int)Row["TemplateNumber"]
                    };

                    Metadata.Add(MetadataItem);
                }
                return Metadata;
            }
            return new List<UMS.Metadata.Metadata>();
        }

        /// <summary>
        /// Defaults returned by GetContactInfo when the query yields no row: empty email and phone,
        /// with DeniedSMS set to true.
        /// </summary>
        public class ContactInfo
        {
            public string Email = "";
            public string PhoneNumber = "";
            public bool DeniedSMS = true;
        }

        /// <summary>
        /// Option defaults: page breaks are on, and all other flags are off with empty strings.
        /// </summary>
        public class MergeLetterOptions
        {
            public bool ReturnLetterIfUserNotFound = false;
            public bool BurnImageIntoHtml = false;
            public bool includeImagesInMails = false;
            public bool IncludePageBreaks = true;
            public string AddOnSQL = "";
            public string PrivateBinPath = "";
        }

        /// <summary>
        /// Maps a user name to the value of Column for that user, taken from Students or, when
        /// UseStudents_Before_Criteria is set, from Students_Before_Criteria. There the user is
        /// matched on CPR instead of StudieNr.
        /// </summary>
        public string GetValueFromStudentsTable(string UserName, string Column, UMS.Common.UserTypes? UserType = null, bool Ascending = true, bool UseStudents_Before_Criteria = false, string IDFromAdministrativeSystem = "", string Template = "", bool ThrowException = true)
        {
            // A user name that is empty or only whitespace throws before any lookup.
            if (String.IsNullOrWhiteSpace(UserName.Trim()))
                throw new Exception("Username can not be empty or blank");

            // With the before-criteria table, "<Not Used>" is turned into StudieNr, so the value
            // is then read from that table by matching CPR.
            if (Column == "<Not Used>")
                if (UseStudents_Before_Criteria)
                    Column = "StudieNr";

            // Denne metode skal bruges for at finde værdien på CPR ud fra Username, men hvis skema 2 er valgt så skal værdien komme direkte fra IDFromAdministrativeSystem
            if (Column == "<Not Used>" || String.IsNullOrWhiteSpace(Column) || (Column.Equals("StudieNr", StringComparison.OrdinalIgnoreCase) && UseStudents_Before_Criteria == false))
                return UserName;

            // When the ID is already known, it is returned without a database query.
            if (Column == "IDFromAdministrativeSystem" && !String.IsNullOrWhiteSpace(IDFromAdministrativeSystem))
                return IDFromAdministrativeSystem;

            ValuesFromTable result;
            lock (GetValueFromStudentsTableLock)
            {
                // Cache key: Column, UserType, Ascending, the table choice and Template. A call
                // that differs in any of these runs its own query, while one that matches reuses
                // rows loaded by an earlier call for any user.
                result = valuesFromTable.FirstOrDefault(x => x.Column == Column
                                                                && x.UserType == UserType
                                                                && x.Ascending == Ascending
                                                                && x.UseStudents_Before_Criteria == UseStudents_Before_Criteria
                                                                && x.Template == Template
                                                                );
                if (result == null)
                {
                    var Fields = new List<string>();
                    Fields.Add(Column ?? "");
                    // The key column is always selected next to the requested one. The
                    // case-insensitive Distinct collapses them when they are the same, for example
                    // Column "CPR" with the before-criteria table.
                    Fields.Add((UseStudents_Before_Criteria == false) ? "StudieNr" : "CPR");

                    // Column names are bracket-quoted with "]" doubled. Rows with a NULL or empty
                    // value in Column are left out, and the UserTypes_ID and Template filters are
                    // added only when those arguments are set.
                    var SQLCmd = new SqlClient.SqlCommand(@"
SELECT Distinct " + String.Join(", ", Fields.Distinct(StringComparer.OrdinalIgnoreCase).Select(x => "[" + x.Replace("]", "]]") + "]")) + @"
From " + ((UseStudents_Before_Criteria == false) ? "Students" : "Students_Before_Criteria") + @"
Where
(IsNull([" + Column.Replace("]", "]]") + @"], '') <> '')
" + ((UserType != null) ? String.Format("And (UserTypes_ID = {0})", (int)UserType) : "") + @"
" + ((!String.IsNullOrWhiteSpace(Template)) ? "And (Template = '" + Template.Replace("'", "''") + "')" : "") + @"
Order by [" + Column.Replace("]", "]]") + "]" + ((Ascending == false) ? " Desc" : "") + @"
", SQLDBConnection);
                    SQLCmd.CommandTimeout = CommandTimeOut;

                    var TempDatasetValue = new DataSet();
                    var TempDaValue = new SqlClient.SqlDataAdapter(SQLCmd);
                    TempDaValue.Fill(TempDatasetValue);

                    // The cached Values are the rows of the filled table and are searched outside
                    // the lock on later calls.
                    result = new ValuesFromTable() { Column = Column, Ascending = Ascending, UserType = UserType, UseStudents_Before_Criteria = UseStudents_Before_Criteria, Template = Template, Values = TempDatasetValue.Tables[0].AsEnumerable() };
                    valuesFromTable.Add(result);
                }
            }

            // The key comparison ignores case. When several rows share the key, the first one in
            // query order wins, so Ascending decides which value is returned.
            var Row = result.Values.FirstOrDefault(x => x[(result.UseStudents_Before_Criteria == false) ? "StudieNr" : "CPR"].ToString().Equals(UserName, StringComparison.OrdinalIgnoreCase));
            if (Row == null)
            {
                // With ThrowException false, a user who is not found gives "" instead of an
                // exception.
                if (ThrowException)
                    throw new UMS.UMSException("No data found in " + ((result.UseStudents_Before_Criteria == false) ? "Students" : "Students_Before_Criteria") + " table", UMS.UMSExceptionCode.NoUserExistsInStudentsCriteriaTable);
                else
                    return "";
            }
            return Row[result.Column].ToString();
        }

        /// <summary>
        /// Collects the address and phone fields for one user of one type from Students. When the
        /// user has several rows, each field takes the first non-empty, non-NULL value found across
        /// them.
        /// </summary>
        public async Task<UserInformation> GetUserInformation(string UserName, UMS.Common.UserTypes UserType)
        {
            UserInformation UserInformation = new UserInformation();

            // The user type is cast to its integer value, and the user name is quoted with its
            // apostrophes doubled.
            var Reader = await new SqlClient.SqlCommand(@"Select Distinct AfgangsDato, City, PostNummer, Sted, Adresse, PhoneNumber, MobilePhone, InternalPhone, AlternateEmail From Students Where (UserTypes_ID = " + ((int)UserType).ToString() + ") And (StudieNr = '" + EscapeSqlLiteral(UserName) + "')", SQLDBConnection) { CommandTimeout = CommandTimeOut }.ExecuteReaderAsync();

            while (Reader.Read())
            {
                // A field is set only while it is still blank, so later rows fill gaps and never
                // overwrite a value already found.
                if (String.IsNullOrWhiteSpace(UserInformation.AfgangsDato) && Reader["AfgangsDato"] != DBNull.Value)
                    UserInformation.AfgangsDato = Reader["AfgangsDato"].ToString();

                if (String.IsNullOrWhiteSpace(UserInformation.City) && Reader["City"] != DBNull.Value)
                    UserInformation.City = Reader["City"].ToString();

                if (String.IsNullOrWhiteSpace(UserInformation.PostalCode) && Reader["PostNummer"] != DBNull.Value)
                    UserInformation.PostalCode = Reader["PostNummer"].ToString();

                if (String.IsNullOrWhiteSpace(UserInformation.Area) && Reader["Sted"] != DBNull.Value)
                    UserInformation.Area = Reader["Sted"].ToString();

                if (String.IsNullOrWhiteSpace(UserInformation.Street) && Reader["Adresse"] != DBNull.Value)
                    UserInformation.Street = Reader["Adresse"].ToString();

                if (String.IsNullOrWhiteSpace(UserInformation.PhoneNumber) && Reader["PhoneNumber"] != DBNull.Value)
                    UserInformation.PhoneNumber = Reader["PhoneNumber"].ToString();

                if (String.IsNullOrWhiteSpace(UserInformation.MobilePhone) && Reader["MobilePhone"] != DBNull.Value)
                    UserInformation.MobilePhone = Reader["MobilePhone"].ToString();

                if (String.IsNullOrWhiteSpace(UserInformation.InternalPhone) && Reader["InternalPhone"] != DBNull.Value)
                    UserInformation.InternalPhone = Reader["InternalPhone"].ToString();
            }

            Reader.Close();

            return UserInformation;
        }

        /// <summary>
        /// Returns the user's first non-empty mobile number from Students, or "" when there is
        /// none.
        /// </summary>
        public async Task<string> GetPhoneNumber(string UserName)
        {
            // Opret forbindelsen
            using (var LocalSQLDBConnection = await Connect2SQLServerNoErrorHandlingAsync(""))
            {
                var Mobilephone = "";
                var SQLCmd = new SqlClient.SqlCommand(@"Select Top 1 MobilePhone From Students Where (IsNull(MobilePhone, '') <> '') And (StudieNr = @UserName)", LocalSQLDBConnection) { CommandTimeout = CommandTimeOut };
                // The user name is bound as a parameter rather than placed in the SQL text.
                SQLCmd.Parameters.AddWithValue("UserName", UserName);
                var reader = await SQLCmd.ExecuteReaderAsync();
                if (reader.HasRows)
                {
                    reader.Read();
                    // SqlDataReader finds a column by name case-insensitively when no exact match
                    // exists, so "Mobilephone" reads the MobilePhone column.
                    Mobilephone = reader["Mobilephone"].ToString();
                }
                reader.Close();
                return Mobilephone;
            }
        }

        /// <summary>
        /// Fetches the mobile number, private mail and SMS opt-out flag for a user in one batch.
        /// Students rows whose PrimaryTemplateNumber equals TemplateNumber are read first, and
        /// ActivitiesSMSPhoneNumbers fills in when the number or the mail is still empty.
        /// </summary>
        public async Task<ContactInfo> GetContactInfo(string UserName)
        {
            // Opret forbindelsen
            using (var LocalSQLDBConnection = await Connect2SQLServerNoErrorHandlingAsync(""))
            {
                // @counter adds up the rows each SELECT touched. The final single-row result is
                // produced only when at least one row was found, so an unknown user yields no
                // result set.
                var SQLStr = @"
DECLARE @MobileNumber NvarChar(100) = ''
Declare @Email NvarChar(100) = ''
Declare @DeniedSMS bit = 'False'
Declare @UserName nVarChar(100) = '" + UserName.Replace("'", "''") + @"'
Declare @counter int = 0

Select top 1 @MobileNumber = MobilePhone FROM Students where (PrimaryTemplateNumber = TemplateNumber) And (StudieNr = @UserName) And (IsNull(MobilePhone, '') <> '') Order by MobilePhone
Set @counter += @@ROWCOUNT

SELECT top 1 @Email = PrivateMail FROM Students where (PrimaryTemplateNumber = TemplateNumber) And (StudieNr = @UserName) And (IsNull(PrivateMail, '') <> '') Order by PrivateMail
Set @counter += @@ROWCOUNT

SELECT top 1 @DeniedSMS = NeverReceiveSMS FROM Students where (PrimaryTemplateNumber = TemplateNumber) And (StudieNr = @UserName)
Set @counter += @@ROWCOUNT

IF IsNull(@MobileNumber, '') = '' Or IsNull(@Email, '') = ''
Begin
    SELECT Top 1
    @MobileNumber = (Case When PhoneNumber = '' Then @MobileNumber Else PhoneNumber End)
    , @Email = (Case When Email = '' Then @Email Else Email End)
    , @DeniedSMS = NeverReceiveSMS 
    FROM ActivitiesSMSPhoneNumbers
    Where 
    (UserName = @UserName)

    Set @counter += @@ROWCOUNT
End

If (@MobileNumber Is Null)
	Set @MobileNumber = ''

If (@Email Is Null)
	Set @Email = ''

If (@DeniedSMS Is Null)
	Set @DeniedSMS = 'False'

If (@counter > 0)
Begin
	DECLARE @SQLStr NvarChar(4000) = 'Select ' + '''' + Replace(@MobileNumber, '''', '''''')  + '''' + ' As MobileNumber, ' + '''' + Replace(@Email, '''', '''''') + '''' + ' as Email, Convert(bit, ' + '''' + Convert(NvarChar, @DeniedSMS) + '''' + ') as DeniedSMS'
	Exec (@SQLStr)
End
";
                // When the batch produced no SELECT, HasRows is false and the default ContactInfo
                // is returned, with DeniedSMS true.
                var reader = await new SqlClient.SqlCommand(SQLStr, LocalSQLDBConnection) { CommandTimeout = CommandTimeOut }.ExecuteReaderAsync();

                ContactInfo contactInfo = new ContactInfo();

                if (reader.HasRows)
                {
                    reader.Read();
                    // The batch replaces NULLs with '' and 'False' before building its result, so
                    // these conversions and the bool cast find non-NULL values.
                    contactInfo = new ContactInfo() { PhoneNumber = reader["MobileNumber"].ToString(), Email = reader["Email"].ToString(), DeniedSMS = (bool)reader["DeniedSMS"] };
                }
                reader.Close();
                return contactInfo;
            }
        }

        /// <summary>
        /// Lists the distinct non-NULL AdminSystems_ID values recorded for a user in Students.
        /// </summary>
        public async Task<List<UMS.Common.AdminSystems>> GetAdminSystems(string Username)
        {
            var AdminSystemsList = new List<UMS.Common.AdminSystems>();

            using (var LocalSQLDBConnection = await Connect2SQLServerNoErrorHandlingAsync(""))
            {
                var SQLStr = @"SELECT DISTINCT AdminSystems_ID FROM Students WHERE StudieNr = '" + EscapeSqlLiteral(Username) + "' And AdminSystems_ID Is Not Null";
                using (SqlClient.SqlCommand SQLCmd = new SqlClient.SqlCommand(SQLStr, LocalSQLDBConnection) { CommandTimeout = CommandTimeOut })
                {
                    using (var reader = await SQLCmd.ExecuteReaderAsync())
                    {
                        while (reader.Read())
                        {
                            // The cast unboxes the column value, so the column's type must match
                            // the enum's underlying type.
                            AdminSystemsList.Add((UMS.Common.AdminSystems)reader["AdminSystems_ID"]);
                        }
                    }
                }
            }
            return AdminSystemsList;
        }

        /// <summary>
        /// Finds the user whose phone, mobile or internal number matches the given number in one of
        /// four forms: as given, after SMSStripLocalCountryCode, with a "+" prefix and with a "00"
        /// prefix. Returns empty strings when nothing matches.
        /// </summary>
        public async Task<Tuple<string, string>> GetUsernameAndDomainFromMobilePhoneNumber(string MobileNumber)
        {
            string UserName = "";
            string Domain = "";

            string MobileNumberWithoutCountryCode = MobileNumber;
            // For example, "4512345678" also gives "+4512345678" and "004512345678".
            string MobileNumberWithPlus = @"+" + MobileNumber;
            string MobileNumberWith00 = "00" + MobileNumber;

            MobileNumberWithoutCountryCode = SMSStripLocalCountryCode(MobileNumberWithoutCountryCode, false);

            // The four forms are built from the raw number before escaping, so doubled quotes
            // never reach the stripping step.
            MobileNumber = EscapeSqlLiteral(MobileNumber);
            MobileNumberWithoutCountryCode = EscapeSqlLiteral(MobileNumberWithoutCountryCode);
            MobileNumberWithPlus = EscapeSqlLiteral(MobileNumberWithPlus);
            MobileNumberWith00 = EscapeSqlLiteral(MobileNumberWith00);

            // Spaces are removed only from the stored numbers, so the number passed in must
            // already contain no spaces to match.
            var SQLStr = @"
SELECT Distinct StudieNr As Username, UserDomain 
FROM Students 
Where 
(PrimaryTemplateNumber = TemplateNumber)
And ( 
(Replace(PhoneNumber, ' ', '') In ('" + MobileNumber + @"', '" + MobileNumberWithoutCountryCode + @"', '" + MobileNumberWithPlus + @"', '" + MobileNumberWith00 + @"')) 
Or (Replace(MobilePhone, ' ', '') In ('" + MobileNumber + @"', '" + MobileNumberWithoutCountryCode + @"', '" + MobileNumberWithPlus + @"', '" + MobileNumberWith00 + @"')) 
Or (Replace(InternalPhone, ' ', '') In ('" + MobileNumber + @"', '" + MobileNumberWithoutCountryCode + @"', '" + MobileNumberWithPlus + @"', '" + MobileNumberWith00 + @"')) 
) 
";
            using (var LocalSQLDBConnection = await Connect2SQLServerNoErrorHandlingAsync(""))
            {
                var reader = await new SqlClient.SqlCommand(SQLStr, LocalSQLDBConnection) { CommandTimeout = CommandTimeOut }.ExecuteReaderAsync();

                if (reader.HasRows)
                {
                    // Only the first row is read. When several users match, which one is returned
                    // depends on the order of the DISTINCT result.
                    reader.Read();
                    // The alias is Username; the lookup finds it through the reader's
                    // case-insensitive fallback.
                    UserName = reader["UserName"].ToString();
                    Domain = reader["UserDomain"].ToString();
                }
                reader.Close();
            }

            return new Tuple<string, string>(UserName, Domain);
        }

        /// <summary>
        /// Returns the name of the forest root domain for the given domain, connecting with that
        /// domain's service account. Throws UMSException when no service account is configured for
        /// it.
        /// </summary>
        public string GetRootDomain(string DomainDNS)
        {
            var ServiceUser = GetDomainAccount(DomainDNS);
            if (ServiceUser != null)
                return System.DirectoryServices.ActiveDirectory.Domain.GetDomain(new System.DirectoryServices.ActiveDirectory.DirectoryContext(System.DirectoryServices.ActiveDirectory.DirectoryContextType.Domain, ServiceUser.Domain, ServiceUser.Domain + "\\" + ServiceUser.Username, ServiceUser.Password)).Forest.RootDomain.Name;
            else
                throw new UMS.UMSException("No service account for this domain " + DomainDNS + ".", UMS.UMSExceptionCode.NoServiceAccountForDomain);
        }

        /// <summary>
        /// Connect to a specific domain
        /// </summary>
        /// <param name="Domain">if empty then the default naming context of the current domain will be used otherwise the service account for the domain is used</param>
        public System.DirectoryServices.DirectoryEntry Connect2Domain(string Domain)
        {
            System.DirectoryServices.DirectoryEntry DefaultAD;
            UMS.Common.DomainAccount ServiceUser;
            if (!String.IsNullOrWhiteSpace(Domain))
            {
                ServiceUser = GetDomainAccount(Domain);
                if (ServiceUser != null)
                {
                    DefaultAD = new System.DirectoryServices.DirectoryEntry("LDAP://" + ServiceUser.Domain, ServiceUser.Domain + @"\" + ServiceUser.Username, ServiceUser.Password);
                }
                else
                    throw new UMS.UMSException("No service account for this domain " + Domain + ".", UMS.UMSExceptionCode.NoServiceAccountForDomain);
            }
            else
            {
                // We must use anonymous connection to get defaultnamingContext
                System.DirectoryServices.DirectoryEntry RootDSE = new System.DirectoryServices.DirectoryEntry("LDAP://RootDSE", null, null, System.DirectoryServices.AuthenticationTypes.Anonymous);
                // The default naming context of the domain this machine belongs to becomes the
                // path of the returned entry.
                string DomainInformation = RootDSE.Properties["defaultNamingContext"].Value.ToString();
                RootDSE.Close();

                // We must use authentication connection to avoid security protection
                DefaultAD = new System.DirectoryServices.DirectoryEntry("LDAP://" + DomainInformation);
            }

            return DefaultAD;
        }

        /// <summary>
        /// Splits a table's rows into consecutive lists of at most chunkSize rows, so 10 rows with
        /// chunkSize 4 give lists of 4, 4 and 2. chunkSize must be above zero for the loop to
        /// advance.
        /// </summary>
        public static List<List<DataRow>> ChunkifyDataTable(DataTable table, int chunkSize)
        {
            var rows = table.AsEnumerable();
            var returnList = new List<List<DataRow>>();
            for (int i = 0; i < table.Rows.Count; i += chunkSize)
            {
                returnList.Add(rows.Skip(i).Take(Math.Min((table.Rows.Count - i), chunkSize)).ToList());
            }
            return returnList;
        }

        /// <summary>
        /// Same chunking over any sequence. Count and Skip run over the sequence again on each
        /// step, so lst should give the same items each time it is enumerated.
        /// </summary>
        public static List<List<T>> ChunkifyIEnumerable<T>(IEnumerable<T> lst, int chunkSize)
        {
            var returnList = new List<List<T>>();
            for (int i = 0; i < lst.Count(); i += chunkSize)
            {
                returnList.Add(lst.Skip(i).Take(Math.Min((lst.Count() - i), chunkSize)).ToList());
            }
            return returnList;
        }

        /// <summary>
        /// Same chunking for a List; an empty list gives an empty result.
        /// </summary>
        public static List<List<T>> ChunkifyList<T>(List<T> lst, int chunkSize)
        {
            var returnList = new List<List<T>>();
            for (int i = 0; i < lst.Count; i += chunkSize)
            {
                returnList.Add(lst.Skip(i).Take(Math.Min((lst.Count() - i), chunkSize)).ToList());
            }
            return returnList;
        }

        /// <summary>
        /// Delegates to the shared helper with this instance's Encryption and LoginSaltBytes.
        /// SetEncryptedValue passes the same two values.
        /// </summary>
        public string GetDecryptedValue(string encryptedText)
        {
            return UMS.Data.Utilities.EncryptDecrypt.GetDecryptedValue(Encryption, LoginSaltBytes, encryptedText);
        }

        public string SetEncryptedValue(string Text)
        {
            return UMS.Data.Utilities.EncryptDecrypt.SetEncryptedValue(Encryption, LoginSaltBytes, Text);
        }
    }
}
