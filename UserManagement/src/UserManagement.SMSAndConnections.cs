/*
 * Turns a message template into per-user SMS records, and provides the SMTP and SQL Server
 * connection helpers the class uses. GenerateSMS opens its connection through
 * Connect2SQLServerNoErrorHandlingAsync, which builds its connection string in
 * GenerateConnectionString from the shared server, database and credential fields. It then reads
 * the sender, the recipients and any extra template columns from the database. For
 * directory-backed placeholders it loads the domain accounts into the shared DomainAccounts field
 * once and binds to each domain over LDAP. The resulting list is returned unsent, while
 * SendMailAsync sends one HTML mail over SMTP, logging failures to a file or the event log
 * according to UseLogFile before rethrowing.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Utilities;
using UMS.Common;
using UMS.Data.Utilities;
using UMS.Data.Models;
using UMS.Data.Controllers;

namespace UserManagement
{
    public partial class UserManagement
    {

        /// <summary>
        /// Sends one message through the given SMTP server, port, credentials and SSL setting. On
        /// any failure it logs the error and rethrows, so the caller still receives the exception
        /// after the log entry is written.
        /// </summary>
        public async Task SendMailAsync(MailMessage Email, string MailUserName, string MailServer, string MailPassword, int PortNumber, bool UseSSL)
        {
            using SmtpClient smtpClient = new SmtpClient();
            // This changes the caller's MailMessage object itself. Its body is always sent as
            // HTML, so a plain-text body is also rendered as HTML.
            Email.IsBodyHtml = true;

            try
            {
                smtpClient.Port = PortNumber;
                smtpClient.EnableSsl = UseSSL;
                smtpClient.Credentials = new System.Net.NetworkCredential(MailUserName, MailPassword);
                smtpClient.Host = MailServer;
                // Network delivery hands the message straight to Host instead of writing it to a
                // pickup directory.
                smtpClient.DeliveryMethod = SmtpDeliveryMethod.Network;
                await smtpClient.SendMailAsync(Email);
            }
            catch (Exception ex)
            {
                // UseLogFile picks the log target. The text is the same in both targets, except
                // that the event log entry also carries ScriptName.
                if (UseLogFile)
                {
                    // The inner exception's message is appended only when there is one and its
                    // text differs from the outer message, so a wrapper that repeats the same text
                    // is not logged twice.
                    Write2LogFile("(" + GetActualAsyncMethodName() + ") Error", ex.Message + (ex.InnerException == null ? "" : (ex.InnerException.Message != ex.Message ? "\r\nInnerException = " + ex.InnerException.Message : "")), false);
                }
                else
                {
                    objEventLog.WriteEntry("(" + GetActualAsyncMethodName() + ") " + ScriptName + " Error\r\n" + ex.Message + (ex.InnerException == null ? "" : (ex.InnerException.Message != ex.Message ? "\r\nInnerException = " + ex.InnerException.Message : "")), EventLogEntryType.Error);
                }
                // A bare throw rethrows the same exception with its original stack trace after
                // logging.
                throw;
            }
        }

        /// <summary>
        /// Builds one SMS record per recipient by filling placeholders in SMSText. Recipients are
        /// chosen by UserNames, by the activity Aktivitet, or by both. FutureUsers keeps users
        /// whose start date is still ahead. sendToGuardian produces two records per user, one for
        /// each guardian, instead of one for the user. Nothing is sent here; the caller gets the
        /// list.
        /// </summary>
        public async Task<List<SMS>> GenerateSMS(string SenderUsername, string SMSText, string[] UserNames, string Aktivitet, bool FutureUsers, bool sendToGuardian = false)
        {
            // Entry persists across loop iterations and is reopened only when a row's domain
            // differs from the previous one. It is disposed after the loop.
            DirectoryEntry Entry = null;
            SearchResult User = null;
            SqlDataAdapter SQLAdapter;
            DataRow Row;
            DataSet TempDataset = new DataSet();
            AD AD_WEB = new AD();
            List<DataRow> DBFieldRows = new List<DataRow>();
            bool UPNInStr = false;
            bool PasswordInStr = false;
            bool EmailInStr = false;
            bool OfficeInStr = false;
            bool DescriptionInStr = false;
            bool AfdelingInStr = false;
            bool LokationInStr = false;
            bool NetBiosNameInStr = false;
            bool DomainInStr = false;
            string UserName = null;
            // The first row's FQDNAddUser is compared against this starting value at the directory
            // step; when they differ, Entry is opened and this field takes the row's domain.
            string UserOldDomain = "DummyStartStr";
            string ReplaceWithEmptyString = "";
            string PhoneNumber;
            string MobilePhone;
            string Guardian1MobilePhone = null;
            string Guardian2MobilePhone = null;
            string StartDate;
            string EndDate;
            string Lastname;
            string IDFromAdministrativeSystem;
            string Name;
            string Firstname;
            string Birthday;
            string CPR;
            string Unilogin;
            string Activity = null;
            string ActivityDescription = null;
            string ActivityShortDescription = null;
            string ActivityStartDate = null;
            string ActivityEndDate = null;
            string DepartmentName = null;
            string Location = null;
            string Email = null;
            string Office = null;
            string UPN = null;
            string Description = null;
            // Set only when a directory entry exists, and not reset per row, so a row without
            // Entry keeps the value left by an earlier row.
            string NetBiosName = "";
            AD_Attribute Attribute = null;
            string SMSCode;
            string SMSCodeDummy = null;
            DateTime Now = DateTime.Now;
            // Cuts the time to whole seconds, so 14:05:09.734 gives 14:05:09. It is captured once,
            // so every message in this call gets the same <Time>.
            TimeSpan trimmedTimeNow = new TimeSpan(Now.TimeOfDay.Hours, Now.TimeOfDay.Minutes, Now.TimeOfDay.Seconds);
            bool DBFieldsInStr = false;
            List<string> DBFields = null;
            SMS SMSElement = null;
            List<SMS> SMSArr = new List<SMS>();
            string USQL;
            string SenderFirstName = "";
            string SenderLastName = "";
            string SenderFullName = "";
            string SenderMobilePhone = "";
            DataSet TempDataset2;
            List<KeyValuePair<string, string>> NewPasswords;

            // SMSCode is the template shared by all users. Each user gets a fresh copy of it in
            // SMSCodeDummy inside the loop.
            SMSCode = SMSText;

            // With no usernames and no activity there is nothing to select. A null array and an
            // empty array both return an empty list before any database access.
            if (UserNames == null && string.IsNullOrWhiteSpace(Aktivitet))
            {
                return (SMSArr);
            }
            else if (UserNames?.Length == 0 && string.IsNullOrWhiteSpace(Aktivitet))
            {
                return (SMSArr);
            }

            // Every query below reuses this one connection, which is disposed at the end of the
            // block.
            using (SqlConnection LocalSQLDBConnection = await Connect2SQLServerNoErrorHandlingAsync())
            {
                // Sender data
                if (!string.IsNullOrWhiteSpace(SenderUsername))
                {
                    // Takes one sender row. IsNull turns a missing phone into '', and descending
                    // order puts non-empty phone numbers before '', so a row with a phone is
                    // preferred.
                    USQL = @"
Select Top 1 StudieNr, Fornavne, IsNull(Efternavn, '') as Efternavn, IsNull(MobilePhone, '') as MobilePhone
From Students
Join ConfigurationTable On (Students.PrimaryTemplateNumber = ConfigurationTable.Number)
Where
(StudieNr = @SenderUsername) 
Order by MobilePhone Desc
";
                    SqlCommand SenderCommand = new SqlCommand(USQL, LocalSQLDBConnection) { CommandTimeout = CommandTimeOut };
                    SenderCommand.Parameters.AddWithValue("@SenderUsername", SenderUsername);
                    SQLAdapter = new SqlDataAdapter(SenderCommand);
                    SQLAdapter.Fill(TempDataset);

                    // If the sender is not found, all sender fields stay empty strings and the
                    // sender placeholders are replaced with nothing.
                    if (TempDataset.Tables[0].Rows.Count > 0)
                    {
                        Row = TempDataset.Tables[0].Rows[0];
                        SenderFirstName = Row["Fornavne"].ToString();
                        SenderLastName = Row["Efternavn"].ToString();
                        SenderMobilePhone = Row["MobilePhone"].ToString();
                        // Example: first name "Ann" with an empty last name gives "Ann " and,
                        // after trimming, "Ann".
                        SenderFullName = (SenderFirstName + " " + SenderLastName).Trim(' '); // Removes spaces from the beginning and end of the string
                    }

                    // Clear removes the rows but keeps the table, so the main query below fills
                    // Tables[0] again in the same DataSet.
                    TempDataset.Clear();
                }

                // The Email column takes a non-empty override from ActivitiesSMSPhoneNumbers
                // first, then WorkMail for type 0, PrivateMail for types 1–3, and otherwise ''.
                // The left join can return several rows for one user. (1 = 1) lets every later
                // filter begin with And.
                USQL = @"
Select ConfigurationTable.*
, Students.* 
, PasswordSettings.*

, IsNull((Case 
	WHEN IsNull(ActivitiesSMSPhoneNumbers.Email, '') <> '' THEN ActivitiesSMSPhoneNumbers.Email
	When UserTypes_ID = 0 Then Students.WorkMail -- Employees
	When UserTypes_ID In (1, 2, 3) Then Students.PrivateMail -- Students, Multiple Users, Guest Users
	Else Null -- All others
	End), '') As Email

From Students 
JOIN ConfigurationTable ON Students.TemplateNumber = ConfigurationTable.Number
Left Join PasswordSettings On PasswordSettings.ID = ConfigurationTable.PasswordSettings_ID
Left Join ActivitiesSMSPhoneNumbers ON Students.StudieNr = ActivitiesSMSPhoneNumbers.UserName 
Where
(1 = 1)
";

                if (!string.IsNullOrWhiteSpace(Aktivitet))
                {
                    // Without FutureUsers, users whose StartDato (text in SQL Server style 105,
                    // dd-mm-yyyy) is after today are excluded. The exact text is removed again by
                    // the retry below.
                    if (!FutureUsers)
                    {
                        USQL += @"And (Convert(Date, StartDato, 105) <= Convert(Date, GetDate()))";
                    }

                    // Keeps users whose end date matches the activity's end date or is not yet
                    // past, and who are within the activity's keep-alive days after ending
                    // (default 0). Example: with 7 keep-alive days, a SlutDato 7 days ago still
                    // qualifies and 8 days ago does not. Apostrophes in the activity name are
                    // doubled.
                    USQL += @"
And ((IsNull(SlutDato, '') = IsNull(Aktiviteter_SlutDato, '')) OR (Convert(Datetime2, SlutDato, 105) >= Convert(Date, GetDate())))
And ((SlutDato Is Null) Or (Convert(Datetime2, SlutDato, 105) >= DateAdd(Day, -IsNull((Select ActivitiesKeepAliveAfterEnd From ActivitySettings Where (ConfigurationTable.ActivitySettings_ID = ActivitySettings.ID)), 0), Convert(Date, GetDate())))) 
And (Students.Aktivitet = '" + Aktivitet.Replace("'", "''") + @"') 
";
                }
                if (UserNames != null && UserNames.Length > 0)
                {

                    // Null names are dropped. Each remaining name is quoted with apostrophes
                    // doubled, so O'Hara becomes 'O''Hara' in the In list.
                    UserNames = UserNames.Where(x => x != null).ToArray();

                    USQL += @"And (Students.StudieNr In (
                " + string.Join(", ", UserNames.Select(x => "'" + x.Replace("'", "''") + "' ")) + "))\r\n";
                }


                // Only rows whose Action is 'Add' are selected. Because of the early returns, a
                // name list or an activity is always present here, so this filter applies on every
                // path that reaches it.
                if (!string.IsNullOrWhiteSpace(Aktivitet) || UserNames != null)
                {
                    USQL += @"And (Students.Action = 'Add')
";
                }

                // This ordering sets the order of the returned records. It also makes the
                // consecutive-duplicate check in the loop work on rows sorted by FullName.
                USQL += @"Order By FullName";

                SQLAdapter = new SqlDataAdapter(new SqlCommand(USQL, LocalSQLDBConnection) { CommandTimeout = CommandTimeOut });
                SQLAdapter.Fill(TempDataset);

                if (!string.IsNullOrWhiteSpace(Aktivitet))
                {
                    // If the activity has no users who have already started, the query is rerun
                    // once without the start-date filter, so future starters are used instead of
                    // returning nothing.
                    if (!FutureUsers && TempDataset.Tables[0].Rows.Count == 0)
                    {
                        TempDataset.Clear();
                        // Replace removes exactly the text appended for the start-date filter; the
                        // rest of the query stays unchanged.
                        USQL = USQL.Replace(@"And (Convert(Date, StartDato, 105) <= Convert(Date, GetDate()))", "");
                        SQLAdapter = new SqlDataAdapter(new SqlCommand(USQL, LocalSQLDBConnection) { CommandTimeout = CommandTimeOut });
                        SQLAdapter.Fill(TempDataset);
                    }
                }

                if (TempDataset.Tables[0].Rows.Count == 0)
                {
                    return (SMSArr);
                }

                // Without an activity, the activity placeholders are removed from the template up
                // front.
                if (string.IsNullOrWhiteSpace(Aktivitet))
                {
                    SMSCode = SMSCode.Replace("<Activity>", "");
                    SMSCode = SMSCode.Replace("<Activity description>", "");
                    SMSCode = SMSCode.Replace("<Activity short description>", "");
                    SMSCode = SMSCode.Replace("<Activity StartDate>", "");
                    SMSCode = SMSCode.Replace("<Activity EndDate>", "");
                }

                // SMSCodeDummy is used here as a scratch copy. Each recognised built-in token is
                // flagged and removed so that the column scan below cannot also claim it. For
                // example, the query returns an Email column, but "<Email>" is removed first so it
                // is filled from the directory.
                SMSCodeDummy = SMSCode;

                // <Username> is always filled, so it needs no flag; it is removed only to keep it
                // out of the column scan.
                if (SMSCodeDummy.Contains("<Username>"))
                {
                    SMSCodeDummy = SMSCodeDummy.Replace("<Username>", "");
                }

                if (SMSCodeDummy.Contains("<Password>"))
                {
                    PasswordInStr = true;
                    SMSCodeDummy = SMSCodeDummy.Replace("<Password>", "");
                }

                if (SMSCodeDummy.Contains("<UPN>"))
                {
                    UPNInStr = true;
                    SMSCodeDummy = SMSCodeDummy.Replace("<UPN>", "");
                }

                if (SMSCodeDummy.Contains("<Email>"))
                {
                    EmailInStr = true;
                    SMSCodeDummy = SMSCodeDummy.Replace("<Email>", "");
                }

                if (SMSCodeDummy.Contains("<Office>"))
                {
                    OfficeInStr = true;
                    SMSCodeDummy = SMSCodeDummy.Replace("<Office>", "");
                }

                if (SMSCodeDummy.Contains("<Description>"))
                {
                    DescriptionInStr = true;
                    SMSCodeDummy = SMSCodeDummy.Replace("<Description>", "");
                }

                if (SMSCodeDummy.Contains("<Department>"))
                {
                    AfdelingInStr = true;
                    SMSCodeDummy = SMSCodeDummy.Replace("<Department>", "");
                }

                if (SMSCodeDummy.Contains("<Location>"))
                {
                    LokationInStr = true;
                    SMSCodeDummy = SMSCodeDummy.Replace("<Location>", "");
                }

                if (SMSCodeDummy.Contains("<NetBiosName>"))
                {
                    NetBiosNameInStr = true;
                    SMSCodeDummy = SMSCodeDummy.Replace("<NetBiosName>", "");
                }

                if (SMSCodeDummy.Contains("<Domain>"))
                {
                    DomainInStr = true;
                    SMSCodeDummy = SMSCodeDummy.Replace("<Domain>", "");
                }

                // Any remaining <Name> that matches a result column name (ordinal, case-sensitive
                // match) becomes a database field to fill. MobilePhone is excluded because the
                // built-in <MobilePhone> token covers it.
                DBFields = new List<string>();
                foreach (DataColumn column in TempDataset.Tables[0].Columns)
                {
                    if (column.ColumnName.ToLower() != "mobilephone" && SMSCodeDummy.Contains("<" + column.ColumnName + ">"))
                    {
                        DBFields.Add(column.ColumnName);
                        SMSCodeDummy = SMSCodeDummy.Replace("<" + column.ColumnName + ">", "");
                        DBFieldsInStr = true;
                    }
                }


                if (DBFieldsInStr)
                {
                    // Fetches one row per user with Min() of each requested column, grouped by
                    // StudieNr, for the distinct users of the main result, and restricted to the
                    // activity when one is given. Min picks a single value when a user has several
                    // rows. The column names come from the result schema.
                    using (SqlCommand DBFieldsCommand = new SqlCommand(@"
Select StudieNr As UserName
" + string.Join("", DBFields.Select(x => ", Min(" + x + ") As " + x + @"
").ToArray()) + @"
From Students
Left Join ConfigurationTable ON Students.TemplateNumber = ConfigurationTable.Number
Left Join PasswordSettings On PasswordSettings.ID = ConfigurationTable.PasswordSettings_ID
Where
(Students.StudieNr In (" + string.Join(", ", TempDataset.Tables[0].AsEnumerable().Select(x => x["StudieNr"].ToString()).Distinct().ToList().Select(x => "'" + x.Replace("'", "''") + "'")) + @"))
" + (!string.IsNullOrWhiteSpace(Aktivitet) ? "And (Students.Aktivitet = '" + Aktivitet.Replace("'", "''") + "') " : "") + @"
Group By Students.StudieNr
Order By Students.StudieNr
", LocalSQLDBConnection))
                    {

                        TempDataset2 = new DataSet();
                        new SqlDataAdapter(DBFieldsCommand).Fill(TempDataset2);

                        // Kept as a list so that each user's row can be found by UserName inside
                        // the loop.
                        DBFieldRows = TempDataset2.Tables[0].AsEnumerable().ToList();
                    }
                }

                // The | operators bind tighter than &&, so the accounts are loaded when any
                // directory flag is set and none are cached yet. They stay in the shared
                // DomainAccounts field for later calls.
                if (DomainAccounts == null && EmailInStr | OfficeInStr | DescriptionInStr | UPNInStr | NetBiosNameInStr)
                {
                    DomainAccounts = await GetDomainAccounts();
                }

                // Tracks the previous row's user. Only a row whose StudieNr differs from the one
                // just before it produces records, so adjacent duplicate rows from the joins give
                // one set per user.
                string OldUsername = "";
                foreach (DataRow Row2 in TempDataset.Tables[0].Rows)
                {
                    // Per-row values are reset so nothing carries over from the previous user.
                    User = null;
                    UserName = "";
                    Name = "";
                    PhoneNumber = "";
                    Activity = "";
                    MobilePhone = "";
                    Guardian1MobilePhone = "";
                    StartDate = "";
                    EndDate = "";
                    Firstname = "";
                    Lastname = "";
                    UPN = "";
                    IDFromAdministrativeSystem = "";

                    Birthday = "";
                    UserName = Row2["StudieNr"].ToString();

                    if (OldUsername != UserName)
                    {

                        // Starts from the shared template again, because the previous user's copy
                        // already has its placeholders replaced.
                        SMSCodeDummy = SMSCode;

                        if (Row2["PhoneNumber"] is DBNull)
                        {
                            PhoneNumber = "";
                        }
                        else
                        {
                            PhoneNumber = Row2["PhoneNumber"].ToString();
                        }

                        if (Row2["MobilePhone"] is DBNull)
                        {
                            MobilePhone = "";
                        }
                        else
                        {
                            MobilePhone = Row2["MobilePhone"].ToString();
                        }

                        // The guardian columns are read only in guardian mode; otherwise the
                        // guardian phone variables stay as they are.
                        if (sendToGuardian)
                        {
                            if (Row2["Guardian1MobilePhoneNumber"] is DBNull)
                            {
                                Guardian1MobilePhone = "";
                            }
                            else
                            {
                                Guardian1MobilePhone = Row2["Guardian1MobilePhoneNumber"].ToString();
                            }

                            if (Row2["Guardian2MobilePhoneNumber"] is DBNull)
                            {
                                Guardian2MobilePhone = "";
                            }
                            else
                            {
                                Guardian2MobilePhone = Row2["Guardian2MobilePhoneNumber"].ToString();
                            }
                        }

                        if (Row2["StartDato"] is DBNull)
                        {
                            StartDate = "";
                        }
                        else
                        {
                            StartDate = Row2["StartDato"].ToString();
                        }

                        if (Row2["SlutDato"] is DBNull)
                        {
                            EndDate = "";
                        }
                        else
                        {
                            EndDate = Row2["SlutDato"].ToString();
                        }

                        if (Row2["EfterNavn"] is DBNull)
                        {
                            Lastname = "";
                        }
                        else
                        {
                            Lastname = Row2["EfterNavn"].ToString();
                        }

                        if (Row2["IDFromAdministrativeSystem"] is DBNull)
                        {
                            IDFromAdministrativeSystem = "";
                        }
                        else
                        {
                            IDFromAdministrativeSystem = Row2["IDFromAdministrativeSystem"].ToString();
                        }

                        if (Row2["Fullname"] is DBNull)
                        {
                            Name = "";
                        }
                        else
                        {
                            Name = Row2["Fullname"].ToString();
                        }

                        if (Row2["ForNavne"] is DBNull)
                        {
                            Firstname = "";
                        }
                        else
                        {
                            Firstname = Row2["ForNavne"].ToString();
                        }

                        if (Row2["BirthDay"] is DBNull)
                        {
                            Birthday = "";
                        }
                        else
                        {
                            Birthday = Row2["BirthDay"].ToString();
                        }

                        if (Row2["CPR"] is DBNull)
                        {
                            CPR = "";
                        }
                        else
                        {
                            CPR = Row2["CPR"].ToString();
                        }

                        if (Row2["UniLogin"] is DBNull)
                        {
                            Unilogin = "";
                        }
                        else
                        {
                            Unilogin = Row2["UniLogin"].ToString();
                        }

                        // Built-in replacements. <SSN> takes the CPR column, and <Date> is today's
                        // short date in the current culture, evaluated for each user.
                        SMSCodeDummy = SMSCodeDummy.Replace("<Username>", UserName);
                        SMSCodeDummy = SMSCodeDummy.Replace("<Phone>", PhoneNumber);
                        SMSCodeDummy = SMSCodeDummy.Replace("<MobilePhone>", MobilePhone);
                        SMSCodeDummy = SMSCodeDummy.Replace("<StartDate>", StartDate);
                        SMSCodeDummy = SMSCodeDummy.Replace("<EndDate>", EndDate);
                        SMSCodeDummy = SMSCodeDummy.Replace("<Last name>", Lastname);
                        SMSCodeDummy = SMSCodeDummy.Replace("<IDFromAdministrativeSystem>", IDFromAdministrativeSystem);
                        SMSCodeDummy = SMSCodeDummy.Replace("<Date>", DateTime.Now.Date.ToShortDateString());
                        SMSCodeDummy = SMSCodeDummy.Replace("<Time>", trimmedTimeNow.ToString());
                        SMSCodeDummy = SMSCodeDummy.Replace("<Name>", Name);
                        SMSCodeDummy = SMSCodeDummy.Replace("<First name>", Firstname);
                        SMSCodeDummy = SMSCodeDummy.Replace("<BirthDay>", Birthday);
                        SMSCodeDummy = SMSCodeDummy.Replace("<SSN>", CPR);
                        SMSCodeDummy = SMSCodeDummy.Replace("<UniLogin>", Unilogin);

                        // With an activity filter, the activity tokens take the values from this
                        // user's row.
                        if (!string.IsNullOrWhiteSpace(Aktivitet))
                        {

                            if (Row2["Aktivitet"] is DBNull)
                            {
                                Activity = "";
                            }
                            else
                            {
                                Activity = Row2["Aktivitet"].ToString();
                            }

                            if (Row2["ActivityDescription"] is DBNull)
                            {
                                ActivityDescription = "";
                            }
                            else
                            {
                                ActivityDescription = Row2["ActivityDescription"].ToString();
                            }

                            if (Row2["Kort_Betegnelse"] is DBNull)
                            {
                                ActivityShortDescription = "";
                            }
                            else
                            {
                                ActivityShortDescription = Row2["Kort_Betegnelse"].ToString();
                            }

                            if (Row2["Aktiviteter_StartDato"] is DBNull)
                            {
                                ActivityStartDate = "";
                            }
                            else
                            {
                                ActivityStartDate = Row2["Aktiviteter_StartDato"].ToString();
                            }

                            if (Row2["Aktiviteter_SlutDato"] is DBNull)
                            {
                                ActivityEndDate = "";
                            }
                            else
                            {
                                ActivityEndDate = Row2["Aktiviteter_SlutDato"].ToString();
                            }

                            SMSCodeDummy = SMSCodeDummy.Replace("<Activity>", Activity);
                            SMSCodeDummy = SMSCodeDummy.Replace("<Activity description>", ActivityDescription);
                            SMSCodeDummy = SMSCodeDummy.Replace("<Activity short description>", ActivityShortDescription);
                            SMSCodeDummy = SMSCodeDummy.Replace("<Activity StartDate>", ActivityStartDate);
                            SMSCodeDummy = SMSCodeDummy.Replace("<Activity EndDate>", ActivityEndDate);
                        }
                        else
                        {
                            SMSCodeDummy = SMSCodeDummy.Replace("<Activity>", "");
                            SMSCodeDummy = SMSCodeDummy.Replace("<Activity description>", "");
                            SMSCodeDummy = SMSCodeDummy.Replace("<Activity short description>", "");
                            SMSCodeDummy = SMSCodeDummy.Replace("<Activity StartDate>", "");
                            SMSCodeDummy = SMSCodeDummy.Replace("<Activity EndDate>", "");

                        }

                        // If SenderUsername is null, string.Replace with a null replacement
                        // removes the token.
                        SMSCodeDummy = SMSCodeDummy.Replace("<Sender Username>", SenderUsername);
                        SMSCodeDummy = SMSCodeDummy.Replace("<Sender First name>", SenderFirstName);
                        SMSCodeDummy = SMSCodeDummy.Replace("<Sender Last name>", SenderLastName);
                        SMSCodeDummy = SMSCodeDummy.Replace("<Sender Name>", SenderFullName);
                        SMSCodeDummy = SMSCodeDummy.Replace("<Sender MobilePhone>", SenderMobilePhone);

                        // A new password is requested for each user that produces records, and the
                        // value of the first returned pair replaces <Password>.
                        if (PasswordInStr)
                        {
                            NewPasswords = await GeneratePassword(new List<string>() { UserName }, false);
                            SMSCodeDummy = SMSCodeDummy.Replace("<Password>", NewPasswords.First().Value);
                        }

                        if (AfdelingInStr)
                        {
                            if (Row2["AfdelingsNavn"] is DBNull)
                            {
                                DepartmentName = "";
                            }
                            else
                            {
                                DepartmentName = Row2["AfdelingsNavn"].ToString();
                            }
                            SMSCodeDummy = SMSCodeDummy.Replace("<Department>", DepartmentName);
                        }

                        if (LokationInStr)
                        {
                            if (Row2["Lokation"] is DBNull)
                            {
                                Location = "";
                            }
                            else
                            {
                                Location = Row2["Lokation"].ToString();
                            }
                            SMSCodeDummy = SMSCodeDummy.Replace("<Location>", Location);
                        }

                        // A directory entry is opened only when a directory token is used, and
                        // reused while consecutive rows share FQDNAddUser. First throws
                        // InvalidOperationException if no account matches the domain; the domain
                        // match is case-insensitive, while the reuse check is case-sensitive.
                        if (EmailInStr | OfficeInStr | DescriptionInStr | UPNInStr | NetBiosNameInStr)
                        {
                            if (UserOldDomain != Row2["FQDNAddUser"].ToString())
                            {
                                DomainAccount domainAccount = DomainAccounts.First(x => x.Domain.Equals(Row2["FQDNAddUser"].ToString(), StringComparison.OrdinalIgnoreCase));
                                Entry?.Dispose();
                                Entry = new DirectoryEntry("LDAP://" + domainAccount.Domain, domainAccount.Domain + "\\" + domainAccount.Username, domainAccount.Password);
                                UserOldDomain = Row2["FQDNAddUser"].ToString();
                            }
                        }

                        // <Domain> is the row's FQDNAddUser text; no directory call is needed.
                        if (DomainInStr)
                        {
                            SMSCodeDummy = SMSCodeDummy.Replace("<Domain>", Row2["FQDNAddUser"].ToString());
                        }

                        // The user object is looked up only for the four attribute tokens.
                        // <NetBiosName> needs just the entry, not the user.
                        if (EmailInStr || OfficeInStr || DescriptionInStr || UPNInStr)
                        {
                            if (Entry != null)
                            {
                                User = AD_WEB.GetUserInfoNew(UserName, Entry);
                            }
                        }

                        // When no user object was found the token becomes empty. Otherwise the
                        // attribute's first value is used, or an empty string if it has none.
                        if (EmailInStr)
                        {
                            if (User == null)
                            {
                                SMSCodeDummy = SMSCodeDummy.Replace("<Email>", "");
                            }
                            else
                            {
                                Email = "";
                                if (User.Properties["mail"]?.Count > 0)
                                {
                                    Email = User.Properties["mail"][0].ToString();
                                }
                                SMSCodeDummy = SMSCodeDummy.Replace("<Email>", Email);
                            }

                        }

                        if (OfficeInStr)
                        {
                            if (User == null)
                            {
                                SMSCodeDummy = SMSCodeDummy.Replace("<Office>", "");
                            }
                            else
                            {
                                Office = "";
                                if (User.Properties["physicalDeliveryOfficeName"]?.Count > 0)
                                {
                                    Office = User.Properties["physicalDeliveryOfficeName"][0].ToString();
                                }
                                SMSCodeDummy = SMSCodeDummy.Replace("<Office>", Office);
                            }
                        }

                        if (DescriptionInStr)
                        {
                            if (User == null)
                            {
                                SMSCodeDummy = SMSCodeDummy.Replace("<Description>", "");
                            }
                            else
                            {
                                Description = "";
                                if (User.Properties["Description"]?.Count > 0)
                                {
                                    Description = User.Properties["Description"][0].ToString();
                                }
                                SMSCodeDummy = SMSCodeDummy.Replace("<Description>", Description);
                            }

                        }

                        // <UPN> is replaced only when the directory supplies it. Otherwise UPN
                        // stays empty and the token is left for the database fallback below.
                        if (UPNInStr)
                        {
                            if (User?.Properties["userPrincipalName"]?.Count > 0)
                            {
                                UPN = User.Properties["userPrincipalName"][0].ToString();
                                SMSCodeDummy = SMSCodeDummy.Replace("<UPN>", UPN);
                            }
                        }

                        // The NetBIOS name is derived from the bound entry's path. If no entry
                        // exists, the previously held value, initially empty, is used.
                        if (NetBiosNameInStr)
                        {
                            if (Entry != null)
                            {
                                NetBiosName = AD_WEB.GetNetBiosName(Entry.Path, Entry);
                            }
                            SMSCodeDummy = SMSCodeDummy.Replace("<NetBiosName>", NetBiosName);
                        }

                        // This fallback runs when the directory gave no UPN, for example when no
                        // user object was found or it has no userPrincipalName. It takes the UPN
                        // stored in the database, or an empty string if there is none.
                        if (UPNInStr && string.IsNullOrWhiteSpace(UPN))
                        {
                            Attribute = await GetADAttributeFromDB(UserName, "userPrincipalName", "User");
                            if (Attribute == null)
                            {
                                UPN = "";
                            }
                            else
                            {
                                UPN = Attribute.Value;
                            }
                            SMSCodeDummy = SMSCodeDummy.Replace("<UPN>", UPN);
                        }

                        // Database fields come from the grouped second query, matched on the user
                        // name without regard to case.
                        if (DBFieldsInStr)
                        {

                            // Check if the columns have values, if they do then fill in this SMS's message
                            DataRow TempRow = DBFieldRows.Find(x => x["UserName"].ToString().Equals(UserName, StringComparison.OrdinalIgnoreCase));


                            // If the user has no grouped row, every requested field becomes empty.
                            // A DBNull value also becomes an empty string.
                            foreach (string DBField in DBFields)
                            {
                                if (TempRow == null)
                                {
                                    SMSCodeDummy = SMSCodeDummy.Replace("<" + DBField + ">", ReplaceWithEmptyString);
                                }
                                else
                                {
                                    string SQLValue = TempRow[DBField] != DBNull.Value ? TempRow[DBField].ToString() : "";
                                    if (SQLValue != null)
                                    {
                                        SMSCodeDummy = SMSCodeDummy.Replace("<" + DBField + ">", SQLValue);
                                    }
                                    else
                                    {
                                        SMSCodeDummy = SMSCodeDummy.Replace("<" + DBField + ">", ReplaceWithEmptyString);
                                    }
                                }
                            }
                        }

                        // A message that is empty or whitespace after filling produces no record
                        // for this user.
                        if (!string.IsNullOrWhiteSpace(SMSCodeDummy))
                        {
                            // Guardian mode adds two records per user, one per guardian, each with
                            // that guardian's mail, even if a phone number is missing.
                            if (sendToGuardian)
                            {

                                SMSElement = new SMS();
                                // The phone is set only if it is numeric once "+" and spaces are
                                // removed; "+12 345" is checked as "12345". Otherwise PhoneNumber
                                // is left unset and only EMail can reach the guardian.
                                if (IsNumeric(Guardian1MobilePhone.Replace("+", "").Replace(" ", "")))
                                {
                                    SMSElement.PhoneNumber = Guardian1MobilePhone;
                                }
                                SMSElement.EMail = Row2["Guardian1Mail"].ToString();
                                SMSElement.Domain = Row2["FQDNAddUser"].ToString();
                                SMSElement.Username = UserName;
                                // Messages longer than MaxSMSLength are cut; with a limit of 160,
                                // a 200-character message keeps its first 160 characters and a
                                // shorter one is unchanged.
                                SMSElement.Message = SMSCodeDummy.Substring(0, (MaxSMSLength > SMSCodeDummy.Length ? SMSCodeDummy.Length : MaxSMSLength));
                                // The NeverReceiveSMS column must hold a bit value, because the
                                // direct cast fails on DBNull.
                                SMSElement.NeverReceiveSMS = (bool)Row2["NeverReceiveSMS"];
                                SMSArr.Add(SMSElement);

                                SMSElement = new SMS();
                                if (IsNumeric(Guardian2MobilePhone.Replace("+", "").Replace(" ", "")))
                                {
                                    SMSElement.PhoneNumber = Guardian2MobilePhone;
                                }
                                SMSElement.EMail = Row2["Guardian2Mail"].ToString();
                                SMSElement.Domain = Row2["FQDNAddUser"].ToString();
                                SMSElement.Username = UserName;
                                SMSElement.Message = SMSCodeDummy.Substring(0, (MaxSMSLength > SMSCodeDummy.Length ? SMSCodeDummy.Length : MaxSMSLength));
                                SMSElement.NeverReceiveSMS = (bool)Row2["NeverReceiveSMS"];
                                SMSArr.Add(SMSElement);
                            }
                            else
                            {

                                SMSElement = new SMS();
                                // Same numeric check as in guardian mode, applied to the user's
                                // own mobile number.
                                if (IsNumeric(MobilePhone.Replace("+", "").Replace(" ", "")))
                                {
                                    SMSElement.PhoneNumber = MobilePhone;
                                }
                                // The Email value is the one chosen by the CASE expression in the
                                // main query.
                                SMSElement.EMail = Row2["Email"].ToString();
                                SMSElement.Domain = Row2["FQDNAddUser"].ToString();
                                SMSElement.Username = UserName;
                                SMSElement.Message = SMSCodeDummy.Substring(0, (MaxSMSLength > SMSCodeDummy.Length ? SMSCodeDummy.Length : MaxSMSLength));
                                SMSElement.NeverReceiveSMS = (bool)Row2["NeverReceiveSMS"];
                                SMSArr.Add(SMSElement);
                            }
                        }

                        // Remembering the user makes the next row with the same StudieNr skip
                        // record creation.
                        OldUsername = UserName;
                        User = null;
                    }
                }

            }
            // The directory entry from the last domain is released once all rows are processed.
            Entry?.Dispose();
            return (SMSArr);
        }

        /// <summary>
        /// Builds the SQL Server connection string from the shared server, database, timeout and
        /// encryption fields. The Application Name is CallerName, or ScriptName when CallerName is
        /// blank.
        /// </summary>
        public string GenerateConnectionString(string CallerName = "")
        {

            // Only an empty string is rejected here.
            if (StudentsServer == "")
            {
                throw new Exception("SQL Server not specified");
            }

            if (StudentsServerDataBaseName == "")
            {
                throw new Exception("Databasename not specified");
            }

            // Example: server db01, database Users, timeout 30, encryption true and ScriptName
            // Sync give "Server=tcp:db01;Database=Users;Connection
            // Timeout=30;MultipleActiveResultSets=True;Encrypt=True;Application Name=\"Sync\"".
            string CustomConnectionString = string.Format("Server=tcp:{0};Database={1};Connection Timeout={2};MultipleActiveResultSets=True;Encrypt={3};Application Name={4}", StudentsServer, StudentsServerDataBaseName, ConnectionTimeOut, SQLConnectionEncryption, "\"" + (string.IsNullOrWhiteSpace(CallerName) ? ScriptName : CallerName) + "\"");

            if (StudentsServerUser != "")
            {
                // With a user name, SQL authentication is used, with each value quoted and
                // apostrophes doubled, so O'Neil becomes 'O''Neil'. With no user name, Windows
                // integrated security is used.
                CustomConnectionString += @";UID='" + StudentsServerUser.Replace("'", "''") + @"';PWD='" + StudentsServerPassword.Replace("'", "''") + @"'";
            }
            else
            {
                CustomConnectionString += @";Trusted_Connection=Yes";
            }

            return CustomConnectionString;
        }

        /// <summary>
        /// Synchronous wrapper. Task.Run runs the async version on the thread pool so that blocking
        /// here does not wait on a captured context. The caller owns the returned open connection
        /// and must dispose it.
        /// </summary>
        public SqlConnection Connect2SQLServerNoErrorHandling(string CallerName = "")
        {
            return Task.Run(() => Connect2SQLServerNoErrorHandlingAsync(CallerName)).GetAwaiter().GetResult();
        }

        public async Task<SqlConnection> Connect2SQLServerNoErrorHandlingAsync(string CallerName = "")
        {
            // The connection is opened before it is returned. Any failure while building the
            // string or opening the connection propagates to the caller.
            SqlConnection NewSQLDBConnection = new SqlConnection(GenerateConnectionString(CallerName));
            await NewSQLDBConnection.OpenAsync();
            return NewSQLDBConnection;
        }

        /// <summary>
        /// Blocks until the async version completes. GetResult rethrows its original exception
        /// instead of an AggregateException.
        /// </summary>
        public void PerformSQLNewConnectionNoErrorHandling(StringBuilder Str, bool UseTransaction = false)
        {
            Task.Run(async () => await PerformSQLNewConnectionNoErrorHandlingAsync(Str, UseTransaction)).GetAwaiter().GetResult();
        }
    }
}
