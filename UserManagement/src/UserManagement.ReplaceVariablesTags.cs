using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Data.SqlClient;
using System.Data;
using System.DirectoryServices;
using System.Data.SqlTypes;
using UMS;
using UMS.Common;
using SortOrder = UMS.Common.SortOrder;
using System.Drawing.Imaging;
using System.Threading.Tasks;

namespace UserManagement
{
    public partial class UserManagement
    {
        /// <summary>
        /// Merges a letter template with user data. Tags such as &lt;Name&gt; or &lt;Password&gt;,
        /// and result column names in angle brackets, are replaced per user. A &lt;Labels Rows=..
        /// Columns=..&gt;...&lt;/Labels&gt; block renders the users as a paged table and a &lt;List
        /// Rows=..&gt;...&lt;/List&gt; block as a paged list. Otherwise one copy of the template
        /// per user is concatenated. In CSV mode a missing value becomes ";". Blank input gives "".
        /// A list query with no users gives "" unless ReturnLetterIfUserNotFound is set.
        /// </summary>
        public async Task<string> ReplaceVariablesTags(string inputString, string[] UserNames, string SLI_ID, string Aktivitet, bool FutureUsers, bool CSVExport, bool ShowSSN, bool ShowEmployeeSSN, string ServerURL, SortOrder Sort, bool IncludePageBreaks, int CanBeUsedOnUserType, MergeLetterOptions Options)
        {
            string SSN;
            string SQL = "";
            DataSet TempDataset = new DataSet();
            string FirstName;
            string LastName;



            string HTMLCode;

            StringBuilder HTMLCodeAll;
            string HTMLCodeDummy = "";
            Utilities.AD AD_WEB;
            AD_WEB = new Utilities.AD();

            TimeSpan timeOfDay;
            timeOfDay = DateTime.Now.TimeOfDay;
            // Whole seconds only, so <Time> prints as hh:mm:ss without a fraction.
            TimeSpan trimmedTimeNow = new TimeSpan(timeOfDay.Hours, timeOfDay.Minutes, timeOfDay.Seconds);

            string ReplaceWithEmptyString = "";
            // In CSV export a missing value becomes ";" instead of nothing, so each field still
            // produces its separator.
            if (CSVExport)
            {
                ReplaceWithEmptyString = ";";
            }
            string StartDate;
            string EndDate;
            string ActivityStartDate;
            string ActivityEndDate;
            string Activity;
            string ActivityDescription;
            string ActivityShortDescription;

            StartDate = null;
            EndDate = null;
            ActivityStartDate = null;
            ActivityEndDate = null;
            Activity = null;
            ActivityDescription = null;

            string UserName = "";
            bool PasswordInStr = false;
            string HTMLCodeFind = null;

            string Department;
            string Location;

            Department = null;
            Location = null;


            bool PasswordAsterisksInStr = false;
            bool UPNInStr = false;
            bool HomeDriveLetterInStr = false;
            bool HomeFolderPathInStr = false;
            bool EmailInStr = false;
            bool ProfilePathInStr = false;

            bool TableInStr = false;
            bool ListInStr = false;
            bool OfficeInStr = false;
            bool DescriptionInStr = false;

            bool PictureInStr = false;
            bool PictureSmallInStr = false;
            bool PictureMediumInStr = false;
            bool PictureLargeInStr = false;

            bool AfdelingInStr = false;
            bool LokationInStr = false;
            bool NetBiosNameInStr = false;
            bool DBFieldsInStr = false;
            bool PasswordOK = false;

            bool AddFirstChar2Path = false;
            bool AddLastChar2Path = false;

            SSN = null;
            // This start value is compared with FQDNAddUser at the first AD lookup. A different
            // value opens a DirectoryEntry.
            string UserOldDomain = "DummyStartStr";
            string NetBiosName = "";
            int ListRowsCounter = 0;
            int ListRows = 1;
            string ListRowsStr = null;
            string ListStr = "";
            string ListStrBefore = "";
            string ListStrAfter = "";
            int TableRowsCounter = 0;
            int TableColumnsCounter = 0;
            int TableRows = 1;
            int TableColumns = 1;
            int TableColumnWidthInPercent = 100;
            int TableWidthInPercent = 100;
            string TableStr="";
            string TableParams="";

            DirectoryEntry Entry = null;
            string OldUsername = "";
            string OldTableUsername = "";
            int RowCounter = 0;
            int RowCount = 0;
            int PageRowCounter = 0;
            int PageRowCount = 0;

            // Reports whether the template uses a tag and removes it from the scratch copy
            // HTMLCodeFind. HTMLCode is left untouched. The stripped copy is what gets returned
            // when there are no rows. Because of the removal, a result column named like a
            // built-in tag is not also collected as a column field.
            bool FindTag(string FindString)
            {
                bool found;
                if (HTMLCodeFind.Contains(FindString))
                {
                    found = true;
                    HTMLCodeFind = HTMLCodeFind.Replace(FindString, ReplaceWithEmptyString);
                }
                else
                {
                    found = false;
                }

                return found;
            }


            using (SqlConnection LocalSQLDBConnection = await Connect2SQLServerNoErrorHandlingAsync(""))
            {


                // ServerURL is the prefix for the GetImage result in picture tags. A trailing '/'
                // is removed before it is concatenated.
                if (ServerURL != null && ServerURL.EndsWith("/"))
                {
                    ServerURL = ServerURL.Substring(0, ServerURL.Length - 1);
                }

                if (string.IsNullOrWhiteSpace(inputString))
                {
                    return "";
                }

                HTMLCode = inputString;
                if (string.IsNullOrWhiteSpace(HTMLCode))
                {
                    return "";
                }


                HTMLCodeFind = HTMLCode;






                if (!string.IsNullOrWhiteSpace(SLI_ID))
                {
                    SQL = @"
Select ConfigurationTable.*
, Students.*
, PasswordSettings.*
From Students 
Join ConfigurationTable On (ConfigurationTable.Number = Students.PrimaryTemplateNumber)
Left Join PasswordSettings On PasswordSettings.ID = ConfigurationTable.PasswordSettings_ID
Where
(Students.StudieNr = @SLI_ID)
" + Options.AddOnSQL
+ @"
";

                    SqlCommand SLICommand = new SqlCommand(SQL, LocalSQLDBConnection) { CommandTimeout = CommandTimeOut };
                    SLICommand.Parameters.AddWithValue("@SLI_ID", SLI_ID);
                    SqlDataAdapter adap = new SqlDataAdapter(SLICommand);

                    adap.Fill(TempDataset);
                    // A single requested user who is not found always yields "".
                    // ReturnLetterIfUserNotFound applies only to the list query.
                    if (TempDataset.Tables[0].Rows.Count == 0)
                    {
                        return "";
                    }
                }
                else
                {
                    SQL = @"
Select ConfigurationTable.*
, Students.*
, PasswordSettings.*
From Students
Join ConfigurationTable ON Students.TemplateNumber = ConfigurationTable.Number
Left Join PasswordSettings On PasswordSettings.ID = ConfigurationTable.PasswordSettings_ID
Where
(1 = 1)
" + Options.AddOnSQL
+ @"
";

                    if (!string.IsNullOrWhiteSpace(Aktivitet))
                    {
                        if (!FutureUsers)
                        {
                            // Style 105 is dd-mm-yyyy. Only users whose start date has been
                            // reached are kept. This exact string is removed again for the retry
                            // below.
                            SQL += "And (Convert(Date, StartDato, 105) <= Convert(Date, GetDate()))";
                        }

                        // Both conditions must hold. First, the user's end date equals the
                        // activity's end date or is today or later. Second, it is no more than
                        // ActivitiesKeepAliveAfterEnd days past, counting 0 when there is no
                        // setting. With a keep-alive of 7, an end date 7 days ago passes and one 8
                        // days ago does not.
                        SQL += @"
And ((IsNull(SlutDato, '') = IsNull(Aktiviteter_SlutDato, '')) OR (Convert(Datetime2, SlutDato, 105) >= Convert(Date, GetDate())))
And ((SlutDato Is Null) Or (Convert(Datetime2, SlutDato, 105) >= DateAdd(Day, -IsNull((Select ActivitiesKeepAliveAfterEnd From ActivitySettings Where (ConfigurationTable.ActivitySettings_ID = ActivitySettings.ID)), 0), Convert(Date, GetDate()))))
And (Students.Aktivitet = '" + Aktivitet.Replace("'", "''") + @"')
";
                    }
                    if (UserNames != null && UserNames.Length > 0)
                    {
                        SQL += "And (Students.StudieNr In (" + string.Join(", ", UserNames.Select(x => "'" + x.Replace("'", "''") + "'")) + "))\n\r";
                    }

                    SQL += @"Order By ";
                    switch (Sort)
                    {
                        case SortOrder.Surname:
                            SQL += @" Efternavn, Fornavne, ";
                            break;
                        case SortOrder.Fullname:
                            SQL += @" FullName, ";
                            break;
                        case SortOrder.ID:
                            SQL += @" IDFromAdministrativeSystem, ";
                            break;
                    }
                    // StudieNr and UserTypes_ID come last so that several rows for one user sit
                    // together when the leading sort keys tie. The render loop relies on that
                    // adjacency.
                    SQL += @" StudieNr, UserTypes_ID";

                    SqlDataAdapter adap = new SqlDataAdapter(new SqlCommand(SQL, LocalSQLDBConnection) { CommandTimeout = CommandTimeOut });
                    adap.Fill(TempDataset);


                    if (!string.IsNullOrWhiteSpace(Aktivitet) && !FutureUsers)
                    {
                        if (TempDataset.Tables[0].Rows.Count == 0)
                        {
                            TempDataset.Tables.Clear();
                            // This must match the text appended above exactly. If the active-only
                            // query found no one, it is rerun without the start-date filter, so
                            // users whose activity starts later still get output.
                            SQL = SQL.Replace("And (Convert(Date, StartDato, 105) <= Convert(Date, GetDate()))", "");
                            adap = new SqlDataAdapter(new SqlCommand(SQL, LocalSQLDBConnection) { CommandTimeout = CommandTimeOut });

                            adap.Fill(TempDataset);


                            if ((TempDataset.Tables[0].Rows.Count == 0) && !Options.ReturnLetterIfUserNotFound)
                            {
                                return "";
                            }
                        }
                    }
                    else
                    {
                        if ((TempDataset.Tables[0].Rows.Count == 0) && !Options.ReturnLetterIfUserNotFound)
                        {
                            return "";
                        }
                    }
                }




                PictureInStr = FindTag("<Picture>");
                PasswordInStr = FindTag("<Password>");
                PasswordAsterisksInStr = FindTag("<Password asterisks>");
                UPNInStr = FindTag("<UPN>");
                HomeDriveLetterInStr = FindTag("<HomeDriveLetter>");
                HomeFolderPathInStr = FindTag("<HomeDrivePath>");
                ProfilePathInStr = FindTag("<ProfilePath>");
                EmailInStr = FindTag("<Email>");
                OfficeInStr = FindTag("<Office>");
                DescriptionInStr = FindTag("<Description>");
                bool UserNameInStr = FindTag("<Username>");
                bool NameInStr = FindTag("<Name>");
                bool FirstNameInStr = FindTag("<Firstname>");
                bool LastNameInStr = FindTag("<Lastname>");
                AfdelingInStr = FindTag("<Department>");
                LokationInStr = FindTag("<Location>");
                NetBiosNameInStr = FindTag("<NetBiosName>");

                AddFirstChar2Path = FindTag("<AddFirstChar2Path>");
                AddLastChar2Path = FindTag("<AddLastChar2Path>");

                PictureSmallInStr = FindTag("<Picture small>");
                PictureMediumInStr = FindTag("<Picture medium>");
                PictureLargeInStr = FindTag("<Picture large>");


                HTMLCodeFind = HTMLCodeFind.Replace("<Date>", DateTime.Now.Date.ToShortDateString());
                HTMLCodeFind = HTMLCodeFind.Replace("<Time>", trimmedTimeNow.ToString());

                if (HTMLCode.Contains("<Labels Rows="))
                {
                    TableInStr = true;

                    ListRowsStr = HTMLCode.Substring(HTMLCode.IndexOf("<Labels Rows="));
                    // Reads the row count between "<Labels Rows=" and "Columns=". For "<Labels
                    // Rows=3 Columns=2>" the prefix is 13 characters and "Columns=" starts at 15,
                    // so the substring is "3 ", which trims to 3. A non-numeric value throws from
                    // Convert.ToInt32.
                    TableRows = Convert.ToInt32(ListRowsStr.Substring(("<Labels Rows=").Length, ListRowsStr.IndexOf("Columns=") + 1 - ("<Labels Rows=").Length - 1).Trim());

                    ListRowsStr = HTMLCode.Substring(HTMLCode.IndexOf("Columns="));
                    string EndStr = ">";
                    // When a space comes before the closing '>', extra attributes follow the
                    // column count. The count then ends at that space instead of at '>'.
                    if ((ListRowsStr.IndexOf(">") + 1) > (ListRowsStr.IndexOf(" ") + 1))
                    {
                        EndStr = " ";
                    }

                    TableColumns = Convert.ToInt32(ListRowsStr.Substring(("Columns=").Length, ListRowsStr.IndexOf(EndStr) + 1 - ("Columns=").Length - 1).Trim());
                    // Skips past "Columns=" and the digits of the parsed count. What remains is
                    // any extra attributes followed by the block body.
                    ListRowsStr = ListRowsStr.Substring(("Columns=").Length + TableColumns.ToString().Length);
                    if (EndStr == " ")
                    {
                        // Extra attributes, e.g. " border=1", are copied into every generated
                        // <table> tag.
                        TableParams = ListRowsStr.Substring(0, ListRowsStr.IndexOf(">"));
                    }

                    // The inner label markup lies between the opening tag's '>' and the first
                    // "</Labels>". The length works out to IndexOf("</Labels>") - IndexOf(">") -
                    // 1.
                    TableStr = ListRowsStr.Substring(ListRowsStr.IndexOf(">") + 1, ListRowsStr.IndexOf("</Labels>") + 1 - (ListRowsStr.IndexOf(">") + 1 + 1));

                    if (HTMLCode.IndexOf("<Labels Rows=") + 1 == 1)
                    {
                        // The whole block, up to the last "</Labels>", is replaced by the
                        // <TableInStr> placeholder. The flush step swaps the placeholder for the
                        // generated table.
                        HTMLCode = "<TableInStr>" + HTMLCode.Substring(HTMLCode.LastIndexOf("</Labels>") + ("</Labels>").Length);
                    }
                    else
                    {
                        HTMLCode = HTMLCode.Substring(0, HTMLCode.IndexOf("<Labels Rows=")) + "<TableInStr>" + HTMLCode.Substring(HTMLCode.LastIndexOf("</Labels>") + ("</Labels>").Length);
                    }


                    if (HTMLCode == "<")
                    {
                        HTMLCode = "<TableInStr>";
                    }

                    // Integer division: 3 columns give 33% each and a 99% table, so the table
                    // width always equals the sum of the cells. Zero columns throws
                    // DivideByZeroException.
                    TableColumnWidthInPercent = 100 / TableColumns;
                    TableWidthInPercent = TableColumnWidthInPercent * TableColumns;
                }

                if (HTMLCode.Contains("<List Rows="))
                {
                    ListInStr = true;

                    ListRowsStr = HTMLCode.Substring(HTMLCode.IndexOf("<List Rows="));
                    // The value sits between "<List Rows=" and the first '>', with spaces trimmed.
                    // "x", in any case, sets a row count of 100000000, which ListRowsCounter must
                    // reach before a page break is inserted.
                    string ListRowsStrValue = ListRowsStr.Substring(("<List Rows=").Length, ListRowsStr.IndexOf(">") + 1 - ("<List Rows=").Length - 1).Trim(' ');
                    if (ListRowsStrValue.ToLower() == "x")
                    {
                        ListRows = 100000000;
                    }
                    else
                    {
                        ListRows = Convert.ToInt32(ListRowsStrValue);
                    }

                    ListStr = ListRowsStr.Substring(ListRowsStr.IndexOf(">") + 1, ListRowsStr.IndexOf("</List>") + 1 - (ListRowsStr.IndexOf(">") + 1 + 1));
                    ListStr = ListStr.Replace("</List>", "");

                    if (HTMLCode.IndexOf("<List Rows=") + 1 == 1)
                    {
                        HTMLCode = "<ListInStr>" + HTMLCode.Substring(HTMLCode.LastIndexOf("</List>") + ("</List>").Length);
                    }
                    else
                    {
                        HTMLCode = HTMLCode.Substring(0, HTMLCode.IndexOf("<List Rows=")) + "<ListInStr>" + HTMLCode.Substring(HTMLCode.LastIndexOf("</List>") + ("</List>").Length);
                    }

                    if (HTMLCode == "<")
                    {
                        HTMLCode = "<ListInStr>";
                        ListStrBefore = "";
                        ListStrAfter = "";
                    }
                    else
                    {
                        // The template text around the placeholder is kept so it can be repeated
                        // around every page break inside the list.
                        ListStrBefore = HTMLCode.Substring(0, HTMLCode.IndexOf("<ListInStr>"));
                        ListStrAfter = HTMLCode.Substring(HTMLCode.IndexOf("<ListInStr>") + ("<ListInStr>").Length);
                    }
                }
                // With no result table, the returned value is the tag-stripped scratch copy rather
                // than the template.
                if (TempDataset.Tables.Count == 0)
                {
                    return HTMLCodeFind;
                }

                List<string> DBFields = new List<string>();
                foreach (DataColumn col in TempDataset.Tables[0].Columns)
                {
                    // Any result column used as "<ColumnName>" becomes an extra field. MobilePhone
                    // and CPR are excluded, so their values come out only through <MobilePhone>
                    // and the gated <SSN>. The tag match is case-sensitive; the exclusion is not.
                    if (col.ColumnName.ToLower() != "MobilePhone".ToLower() && col.ColumnName.ToLower() != "CPR".ToLower() && HTMLCodeFind.Contains("<" + col.ColumnName + ">"))
                    {
                        DBFields.Add(col.ColumnName);
                        HTMLCodeFind = HTMLCodeFind.Replace("<" + col.ColumnName + ">", "");
                        DBFieldsInStr = true;
                    }
                }
                // With ReturnLetterIfUserNotFound, the template is returned with the tags found so
                // far removed, not filled. In CSV mode the built-in tags become ";".
                if (TempDataset.Tables[0].Rows.Count == 0)
                {
                    return HTMLCodeFind;
                }
                List<DataRow> DBFieldRows = new List<DataRow>();
                if (DBFieldsInStr)
                {
                    // Returns one row per user: Min() collapses users with several matching rows,
                    // and the StudieNr grouping matches the UserName lookup below. Column names
                    // come from the result schema of the main query.
                    using (SqlCommand SQLCmd = new SqlCommand(@"
Select StudieNr As UserName
" + string.Join("", DBFields.Select(x => ", Min(" + x + ") As " + x + "\r\n").ToArray()) + @"
From Students
Left Join ConfigurationTable ON Students.TemplateNumber = ConfigurationTable.Number
Left Join PasswordSettings On PasswordSettings.ID = ConfigurationTable.PasswordSettings_ID
Where
(Students.StudieNr In (" + string.Join(", ", TempDataset.Tables[0].AsEnumerable().Select(x => x["StudieNr"].ToString()).Distinct().ToList().Select(x => ("'" + x.Replace("'", "''") + "'"))) + @"))
" + (!string.IsNullOrWhiteSpace(Aktivitet) ? "And (Students.Aktivitet = '" + Aktivitet.Replace("'", "''") + @"') " : "")
+ @"
" + Options.AddOnSQL
+ @"
Group By Students.StudieNr
Order By Students.StudieNr
", LocalSQLDBConnection))
                    {

                        DataSet AddFields = new DataSet();
                        SqlDataAdapter adap = new SqlDataAdapter(SQLCmd);
                        adap.Fill(AddFields);
                        DBFieldRows = AddFields.Tables[0].AsEnumerable().ToList();
                    }
                }

                // DomainAccounts is a member. It is loaded here only while it is null and an
                // AD-backed tag is present.
                if (DomainAccounts == null && (HomeDriveLetterInStr || HomeFolderPathInStr || EmailInStr || OfficeInStr || DescriptionInStr || ProfilePathInStr || UPNInStr || NetBiosNameInStr))
                {
                    DomainAccounts = await GetDomainAccounts();
                }




                HTMLCodeAll = new StringBuilder();
                int Counter = 0;
                // Two nested loops walk the rows. In table and list mode the inner loop never
                // breaks, so every user lands in one block and the outer loop runs only once. In
                // plain mode the inner loop breaks after rendering one user, the block is flushed
                // below, and Counter++ moves on. Rows that are skipped, as repeats or as the wrong
                // user type, only advance Counter inside the inner loop.
                while (Counter < TempDataset.Tables[0].Rows.Count)
                {

                    for (int InnerCounter = Counter; InnerCounter < TempDataset.Tables[0].Rows.Count; InnerCounter++)
                    {
                        DataRow Row = TempDataset.Tables[0].Rows[InnerCounter];
                        SearchResult User = null;

                        // DBNull gives "". Replace escapes < and > for free-text fields; dates and
                        // IDs are inserted as stored.
                        string getString(string FieldName, bool Replace)
                        {
                            string fieldValue;
                            string result;
                            if (Row[FieldName] != DBNull.Value)
                            {
                                fieldValue = Row[FieldName].ToString();
                                if (Replace)
                                {
                                    fieldValue = fieldValue.Replace("<", "&lt;").Replace(">", "&gt;");
                                }
                                result = fieldValue;
                            }
                            else
                            {
                                result = "";
                            }

                            return result;
                        }

                        // Fills a tag from the first value of an AD property, escaping < and > for
                        // HTML. Without an AD user the tag is left as is. An absent or blank
                        // property gives the empty replacement.
                        void ReplaceUserProperty(string Tag, string PropertyName, bool RemoveLineBreaks)
                        {
                            string Value;
                            if (User != null)
                            {
                                if (User.Properties[PropertyName]?.Count > 0)
                                {
                                    Value = User.Properties[PropertyName][0].ToString().Replace("<", "&lt;").Replace(">", "&gt;");
                                }
                                else
                                {
                                    Value = null;
                                }

                                if (RemoveLineBreaks && Value != null)
                                {
                                    Value = Value.Replace("\r", " ");
                                    Value = Value.Replace("\n", " ");
                                }
                                HTMLCodeDummy = HTMLCodeDummy.Replace(Tag, !string.IsNullOrWhiteSpace(Value) ? Value : ReplaceWithEmptyString);
                            }
                        }

                        FirstName = "";
                        LastName = "";
                        StartDate = "";
                        EndDate = "";
                        ActivityStartDate = "";
                        ActivityEndDate = "";
                        Activity = "";
                        ActivityDescription = "";
                        ActivityShortDescription = "";
                        string FullName = "";
                        string Phone = "";
                        string MobilePhone = "";
                        string studentID = "";
                        string BirthDate = "";
                        string UPN = "";
                        string Address = "";
                        string City = "";
                        string PostalCode = "";
                        UserName = TempDataset.Tables[0].Rows[InnerCounter]["StudieNr"].ToString();
                        // Only the first of consecutive rows with the same StudieNr is rendered.
                        // Later rows for that user are skipped.
                        if (OldTableUsername != UserName)
                        {
                            OldTableUsername = UserName;

                            // For CanBeUsedOnUserType, 0 renders every row, 1 only employees, and
                            // 2 only students and the two extra person types. Any other value
                            // renders no row.
                            if (CanBeUsedOnUserType == 0 || CanBeUsedOnUserType == 1 && (UserTypes)TempDataset.Tables[0].Rows[InnerCounter]["UserTypes_ID"] == UserTypes.Employee || CanBeUsedOnUserType == 2 && ((UserTypes)TempDataset.Tables[0].Rows[InnerCounter]["UserTypes_ID"] == UserTypes.Student || (UserTypes)TempDataset.Tables[0].Rows[InnerCounter]["UserTypes_ID"] == UserTypes.ExtraPerson1 || (UserTypes)TempDataset.Tables[0].Rows[InnerCounter]["UserTypes_ID"] == UserTypes.ExtraPerson2))
                            {
                                if (TableInStr)
                                {
                                    if (TableColumnsCounter == 0)
                                    {
                                        HTMLCodeDummy += "<tr><td style=\"width:" + TableColumnWidthInPercent.ToString() + "%;\">" + TableStr;
                                    }
                                    else
                                    {
                                        HTMLCodeDummy += "<td style=\"width:" + TableColumnWidthInPercent.ToString() + "%;\">" + TableStr;
                                    }

                                }
                                else if (ListInStr)
                                {
                                    HTMLCodeDummy += ListStr;
                                }
                                else
                                {
                                    // Plain mode starts each user from the full template. Table
                                    // and list mode append one cell or one list item per user.
                                    HTMLCodeDummy = HTMLCode;
                                }




                                Activity = getString("Aktivitet", true);
                                FullName = getString("Fullname", true);
                                Phone = getString("PhoneNumber", true);
                                MobilePhone = getString("Mobilephone", true);
                                StartDate = getString("StartDato", false);
                                EndDate = getString("SlutDato", false);
                                FirstName = getString("ForNavne", true);
                                LastName = getString("EfterNavn", true);
                                studentID = getString("IDFromAdministrativeSystem", false);
                                BirthDate = getString("BirthDay", false);

                                ActivityDescription = getString("ActivityDescription", true);
                                ActivityShortDescription = getString("Kort_Betegnelse", true);
                                ActivityStartDate = getString("Aktiviteter_StartDato", false);
                                ActivityEndDate = getString("Aktiviteter_SlutDato", false);

                                HTMLCodeDummy = HTMLCodeDummy.Replace("<Username>", !string.IsNullOrWhiteSpace(UserName) ? UserName : ReplaceWithEmptyString);
                                HTMLCodeDummy = HTMLCodeDummy.Replace("<Activity>", !string.IsNullOrWhiteSpace(Activity) ? Activity : ReplaceWithEmptyString);
                                HTMLCodeDummy = HTMLCodeDummy.Replace("<Name>", !string.IsNullOrWhiteSpace(FullName) ? FullName : ReplaceWithEmptyString);

                                // Users flagged with SecretAddress get "-" for address, city and
                                // postal code.
                                if (TempDataset.Tables[0].Rows[InnerCounter]["SecretAddress"] == DBNull.Value || !(bool)TempDataset.Tables[0].Rows[InnerCounter]["SecretAddress"])
                                {
                                    Address = getString("Adresse", true);
                                    Address = !string.IsNullOrWhiteSpace(Address) ? Address : ReplaceWithEmptyString;
                                    City = getString("City", true);
                                    City = !string.IsNullOrWhiteSpace(City) ? City : ReplaceWithEmptyString;
                                    PostalCode = getString("PostNummer", true);
                                    PostalCode = !string.IsNullOrWhiteSpace(PostalCode) ? PostalCode : ReplaceWithEmptyString;
                                }
                                else
                                {
                                    Address = "-";
                                    City = "-";
                                    PostalCode = "-";
                                }

                                HTMLCodeDummy = HTMLCodeDummy.Replace("<Address>", !string.IsNullOrWhiteSpace(Address) ? Address : ReplaceWithEmptyString);
                                HTMLCodeDummy = HTMLCodeDummy.Replace("<City>", !string.IsNullOrWhiteSpace(City) ? City : ReplaceWithEmptyString);
                                HTMLCodeDummy = HTMLCodeDummy.Replace("<Postal code>", !string.IsNullOrWhiteSpace(PostalCode) ? PostalCode : ReplaceWithEmptyString);
                                HTMLCodeDummy = HTMLCodeDummy.Replace("<Phone>", !string.IsNullOrWhiteSpace(Phone) ? Phone : ReplaceWithEmptyString);
                                HTMLCodeDummy = HTMLCodeDummy.Replace("<MobilePhone>", !string.IsNullOrWhiteSpace(MobilePhone) ? MobilePhone : ReplaceWithEmptyString);
                                HTMLCodeDummy = HTMLCodeDummy.Replace("<StartDate>", !string.IsNullOrWhiteSpace(StartDate) ? StartDate : ReplaceWithEmptyString);
                                HTMLCodeDummy = HTMLCodeDummy.Replace("<EndDate>", !string.IsNullOrWhiteSpace(EndDate) ? EndDate : ReplaceWithEmptyString);
                                HTMLCodeDummy = HTMLCodeDummy.Replace("<Date>", DateTime.Now.Date.ToShortDateString());
                                HTMLCodeDummy = HTMLCodeDummy.Replace("<Time>", trimmedTimeNow.ToString());

                                HTMLCodeDummy = HTMLCodeDummy.Replace("<Firstname>", !string.IsNullOrWhiteSpace(FirstName) ? FirstName : ReplaceWithEmptyString);
                                HTMLCodeDummy = HTMLCodeDummy.Replace("<Lastname>", !string.IsNullOrWhiteSpace(LastName) ? LastName : ReplaceWithEmptyString);



                                // RowCounter numbers users across the whole output. PageRowCounter
                                // restarts after each page break.
                                RowCounter++;
                                HTMLCodeDummy = HTMLCodeDummy.Replace("<RowCounter>", RowCounter.ToString());


                                RowCount++;
                                PageRowCount++;
                                PageRowCounter++;

                                HTMLCodeDummy = HTMLCodeDummy.Replace("<PageRowCounter>", PageRowCounter.ToString());

                                // CPR is shown only for students when ShowSSN is set and for
                                // employees when ShowEmployeeSSN is set. Every other case prints
                                // "-".
                                if (ShowSSN && (UserTypes)TempDataset.Tables[0].Rows[InnerCounter]["UserTypes_ID"] == UserTypes.Student)
                                {
                                    SSN = (TempDataset.Tables[0].Rows[InnerCounter]["CPR"] == DBNull.Value ? "" : TempDataset.Tables[0].Rows[InnerCounter]["CPR"].ToString());
                                }
                                else if (ShowEmployeeSSN && (UserTypes)TempDataset.Tables[0].Rows[InnerCounter]["UserTypes_ID"] == UserTypes.Employee)
                                {
                                    SSN = (TempDataset.Tables[0].Rows[InnerCounter]["CPR"] == DBNull.Value ? "" : TempDataset.Tables[0].Rows[InnerCounter]["CPR"].ToString());
                                }
                                else
                                { SSN = "-"; }
                                HTMLCodeDummy = HTMLCodeDummy.Replace("<SSN>", !string.IsNullOrWhiteSpace(SSN) ? SSN : ReplaceWithEmptyString);
                                HTMLCodeDummy = HTMLCodeDummy.Replace("<IDFromAdministrativeSystem>", !string.IsNullOrWhiteSpace(studentID) ? studentID : ReplaceWithEmptyString);
                                HTMLCodeDummy = HTMLCodeDummy.Replace("<BirthDay>", !string.IsNullOrWhiteSpace(BirthDate) ? BirthDate : ReplaceWithEmptyString);
                                HTMLCodeDummy = HTMLCodeDummy.Replace("<Activity description>", !string.IsNullOrWhiteSpace(ActivityDescription) ? ActivityDescription : ReplaceWithEmptyString);
                                HTMLCodeDummy = HTMLCodeDummy.Replace("<Activity short description>", !string.IsNullOrWhiteSpace(ActivityShortDescription) ? ActivityShortDescription : ReplaceWithEmptyString);
                                HTMLCodeDummy = HTMLCodeDummy.Replace("<Activity StartDate>", !string.IsNullOrWhiteSpace(ActivityStartDate) ? ActivityStartDate : ReplaceWithEmptyString);
                                HTMLCodeDummy = HTMLCodeDummy.Replace("<Activity EndDate>", !string.IsNullOrWhiteSpace(ActivityEndDate) ? ActivityEndDate : ReplaceWithEmptyString);

                                // The text around the list and the template itself get their
                                // activity tags filled from the current row. A tag disappears once
                                // it is replaced, so this text keeps the values of the first
                                // rendered user.
                                ListStrBefore = ListStrBefore.Replace("<Date>", DateTime.Now.Date.ToShortDateString());
                                ListStrBefore = ListStrBefore.Replace("<Activity>", !string.IsNullOrWhiteSpace(Activity) ? Activity : ReplaceWithEmptyString);
                                ListStrBefore = ListStrBefore.Replace("<Activity description>", !string.IsNullOrWhiteSpace(ActivityDescription) ? ActivityDescription : ReplaceWithEmptyString);
                                ListStrBefore = ListStrBefore.Replace("<Activity short description>", !string.IsNullOrWhiteSpace(ActivityShortDescription) ? ActivityShortDescription : ReplaceWithEmptyString);
                                ListStrBefore = ListStrBefore.Replace("<Activity StartDate>", !string.IsNullOrWhiteSpace(ActivityStartDate) ? ActivityStartDate : ReplaceWithEmptyString);
                                ListStrBefore = ListStrBefore.Replace("<Activity EndDate>", !string.IsNullOrWhiteSpace(ActivityEndDate) ? ActivityEndDate : ReplaceWithEmptyString);

                                ListStrAfter = ListStrAfter.Replace("<Date>", DateTime.Now.Date.ToShortDateString());
                                ListStrAfter = ListStrAfter.Replace("<Activity>", !string.IsNullOrWhiteSpace(Activity) ? Activity : ReplaceWithEmptyString);
                                ListStrAfter = ListStrAfter.Replace("<Activity description>", !string.IsNullOrWhiteSpace(ActivityDescription) ? ActivityDescription : ReplaceWithEmptyString);
                                ListStrAfter = ListStrAfter.Replace("<Activity short description>", !string.IsNullOrWhiteSpace(ActivityShortDescription) ? ActivityShortDescription : ReplaceWithEmptyString);
                                ListStrAfter = ListStrAfter.Replace("<Activity StartDate>", !string.IsNullOrWhiteSpace(ActivityStartDate) ? ActivityStartDate : ReplaceWithEmptyString);
                                ListStrAfter = ListStrAfter.Replace("<Activity EndDate>", !string.IsNullOrWhiteSpace(ActivityEndDate) ? ActivityEndDate : ReplaceWithEmptyString);

                                HTMLCode = HTMLCode.Replace("<Date>", DateTime.Now.Date.ToShortDateString());
                                HTMLCode = HTMLCode.Replace("<Activity>", !string.IsNullOrWhiteSpace(Activity) ? Activity : ReplaceWithEmptyString);
                                HTMLCode = HTMLCode.Replace("<Activity description>", !string.IsNullOrWhiteSpace(ActivityDescription) ? ActivityDescription : ReplaceWithEmptyString);
                                HTMLCode = HTMLCode.Replace("<Activity short description>", !string.IsNullOrWhiteSpace(ActivityShortDescription) ? ActivityShortDescription : ReplaceWithEmptyString);
                                HTMLCode = HTMLCode.Replace("<Activity StartDate>", !string.IsNullOrWhiteSpace(ActivityStartDate) ? ActivityStartDate : ReplaceWithEmptyString);
                                HTMLCode = HTMLCode.Replace("<Activity EndDate>", !string.IsNullOrWhiteSpace(ActivityEndDate) ? ActivityEndDate : ReplaceWithEmptyString);

                                if (PictureInStr || PictureSmallInStr || PictureMediumInStr || PictureLargeInStr)
                                {

                                    string PrivateBinPathUnix = Options.PrivateBinPath + "/../Pictures/" + UserName;
                                    // Embeds the image as a base64 data URI. ".jpg" is tried
                                    // before ".jpeg". Only the base file's existence is checked
                                    // before the size variants are read.
                                    if (Options.BurnImageIntoHtml)
                                    {
                                        if (System.IO.File.Exists(PrivateBinPathUnix + ".jpg"))
                                        {
                                            if (PictureInStr)
                                            {
                                                HTMLCodeDummy = HTMLCodeDummy.Replace("<Picture>", "data:image/png;base64, " + Convert.ToBase64String(System.IO.File.ReadAllBytes(PrivateBinPathUnix + ".jpg")));
                                            }
                                            if (PictureSmallInStr)
                                            {
                                                HTMLCodeDummy = HTMLCodeDummy.Replace("<Picture small>", "data:image/png;base64, " + Convert.ToBase64String(System.IO.File.ReadAllBytes(PrivateBinPathUnix + "-Small.jpg")));
                                            }
                                            if (PictureMediumInStr)
                                            {
                                                HTMLCodeDummy = HTMLCodeDummy.Replace("<Picture medium>", "data:image/png;base64, " + Convert.ToBase64String(System.IO.File.ReadAllBytes(PrivateBinPathUnix + "-Medium.jpg")));
                                            }
                                            if (PictureLargeInStr)
                                            {
                                                HTMLCodeDummy = HTMLCodeDummy.Replace("<Picture large>", "data:image/png;base64, " + Convert.ToBase64String(System.IO.File.ReadAllBytes(PrivateBinPathUnix + "-Large.jpg")));
                                            }
                                        }
                                        else if (System.IO.File.Exists(PrivateBinPathUnix + ".jpeg"))
                                        {
                                            if (PictureInStr)
                                            {
                                                HTMLCodeDummy = HTMLCodeDummy.Replace("<Picture>", "data:image/png;base64, " + Convert.ToBase64String(System.IO.File.ReadAllBytes(PrivateBinPathUnix + ".jpeg")));
                                            }
                                            if (PictureSmallInStr)
                                            {
                                                HTMLCodeDummy = HTMLCodeDummy.Replace("<Picture small>", "data:image/png;base64, " + Convert.ToBase64String(System.IO.File.ReadAllBytes(PrivateBinPathUnix + "-Small.jpeg")));
                                            }
                                            if (PictureMediumInStr)
                                            {
                                                HTMLCodeDummy = HTMLCodeDummy.Replace("<Picture medium>", "data:image/png;base64, " + Convert.ToBase64String(System.IO.File.ReadAllBytes(PrivateBinPathUnix + "-Medium.jpeg")));
                                            }
                                            if (PictureLargeInStr)
                                            {
                                                HTMLCodeDummy = HTMLCodeDummy.Replace("<Picture large>", "data:image/png;base64, " + Convert.ToBase64String(System.IO.File.ReadAllBytes(PrivateBinPathUnix + "-Large.jpeg")));
                                            }
                                        }
                                        else
                                        {
                                            HTMLCodeDummy = HTMLCodeDummy.Replace("<Picture>", Options.PrivateBinPath + @"\..\Images\no_pict.png");
                                            HTMLCodeDummy = HTMLCodeDummy.Replace("<Picture small>", Options.PrivateBinPath + @"\..\Images\no_pict.png");
                                            HTMLCodeDummy = HTMLCodeDummy.Replace("<Picture medium>", Options.PrivateBinPath + @"\..\Images\no_pict.png");
                                            HTMLCodeDummy = HTMLCodeDummy.Replace("<Picture large>", Options.PrivateBinPath + @"\..\Images\no_pict.png");
                                        }
                                    }
                                    else if (Options.includeImagesInMails)
                                    {
                                        if (System.IO.File.Exists(PrivateBinPathUnix + ".jpg"))
                                        {
                                            HTMLCodeDummy = HTMLCodeDummy.Replace("<Picture>", "cid:" + UserName);
                                            HTMLCodeDummy = HTMLCodeDummy.Replace("<Picture small>", "cid:Small-" + UserName);
                                            HTMLCodeDummy = HTMLCodeDummy.Replace("<Picture medium>", "cid:Medium-" + UserName);
                                            HTMLCodeDummy = HTMLCodeDummy.Replace("<Picture large>", "cid:Large-" + UserName);
                                        }
                                        else if (System.IO.File.Exists(PrivateBinPathUnix + ".jpeg"))
                                        {
                                            HTMLCodeDummy = HTMLCodeDummy.Replace("<Picture>", "cid:" + UserName);
                                            HTMLCodeDummy = HTMLCodeDummy.Replace("<Picture small>", "cid:Small-" + UserName);
                                            HTMLCodeDummy = HTMLCodeDummy.Replace("<Picture medium>", "cid:Medium-" + UserName);
                                            HTMLCodeDummy = HTMLCodeDummy.Replace("<Picture large>", "cid:Large-" + UserName);
                                        }
                                        else
                                        {
                                            HTMLCodeDummy = HTMLCodeDummy.Replace("<Picture>", "cid:nopicture");
                                            HTMLCodeDummy = HTMLCodeDummy.Replace("<Picture small>", "cid:nopicture");
                                            HTMLCodeDummy = HTMLCodeDummy.Replace("<Picture medium>", "cid:nopicture");
                                            HTMLCodeDummy = HTMLCodeDummy.Replace("<Picture large>", "cid:nopicture");
                                        }
                                    }
                                    else
                                    {
                                        // Otherwise each requested size gets a URL built from
                                        // ServerURL and GetImage.
                                        if (PictureInStr)
                                        {
                                            HTMLCodeDummy = HTMLCodeDummy.Replace("<Picture>", ServerURL + GetImage(PictureTypes.UserImage, UserName, PictureSize.T320x384, true));
                                        }
                                        if (PictureSmallInStr)
                                        {
                                            HTMLCodeDummy = HTMLCodeDummy.Replace("<Picture small>", ServerURL + GetImage(PictureTypes.UserImage, UserName, PictureSize.T64x84, true));
                                        }
                                        if (PictureMediumInStr)
                                        {
                                            HTMLCodeDummy = HTMLCodeDummy.Replace("<Picture medium>", ServerURL + GetImage(PictureTypes.UserImage, UserName, PictureSize.T128x168, true));
                                        }
                                        if (PictureLargeInStr)
                                        {
                                            HTMLCodeDummy = HTMLCodeDummy.Replace("<Picture large>", ServerURL + GetImage(PictureTypes.UserImage, UserName, PictureSize.T256x336, true));
                                        }
                                    }
                                }

                                // Adds the username's first character when the configuration row
                                // sets AddFirstChar2Path; "abc" gives "a". Otherwise it inserts
                                // the empty replacement.
                                if (AddFirstChar2Path)
                                {
                                    HTMLCodeDummy = HTMLCodeDummy.Replace("<AddFirstChar2Path>", (bool)TempDataset.Tables[0].Rows[InnerCounter]["AddFirstChar2Path"] ? UserName.Substring(0, 1) : ReplaceWithEmptyString);
                                }
                                if (AddLastChar2Path)
                                {
                                    HTMLCodeDummy = HTMLCodeDummy.Replace("<AddLastChar2Path>", (bool)TempDataset.Tables[0].Rows[InnerCounter]["AddLastChar2Path"] ? UserName.Substring(UserName.Length - 1, 1) : ReplaceWithEmptyString);
                                }


                                // The password is printed in three cases: the user is neither a
                                // student nor an employee, SSN display is allowed for the user's
                                // type, or the password settings do not mention CPR. Otherwise
                                // <Password> becomes empty. PasswordOK is reused for <Password
                                // asterisks>.
                                if (PasswordInStr || PasswordAsterisksInStr)
                                {
                                    PasswordOK = false;
                                    if ((UserTypes)TempDataset.Tables[0].Rows[InnerCounter]["UserTypes_ID"] != UserTypes.Student && (UserTypes)TempDataset.Tables[0].Rows[InnerCounter]["UserTypes_ID"] != UserTypes.Employee)
                                    {
                                        PasswordOK = true;
                                    }
                                    else
                                    {
                                        if (ShowSSN && (UserTypes)TempDataset.Tables[0].Rows[InnerCounter]["UserTypes_ID"] == UserTypes.Student)
                                        {
                                            PasswordOK = true;
                                        }
                                        if (ShowEmployeeSSN && (UserTypes)TempDataset.Tables[0].Rows[InnerCounter]["UserTypes_ID"] == UserTypes.Employee)
                                        {
                                            PasswordOK = true;
                                        }

                                        if (!PasswordOK)
                                        {
                                            if (!ShowSSN && (UserTypes)TempDataset.Tables[0].Rows[InnerCounter]["UserTypes_ID"] == UserTypes.Student)
                                            {
                                                if (TempDataset.Tables[0].Rows[InnerCounter]["PasswordComboBox"] == DBNull.Value || !TempDataset.Tables[0].Rows[InnerCounter]["PasswordComboBox"].ToString().Contains("CPR"))
                                                {
                                                    PasswordOK = true;
                                                }
                                            }
                                            else if (!ShowEmployeeSSN && (UserTypes)TempDataset.Tables[0].Rows[InnerCounter]["UserTypes_ID"] == UserTypes.Employee)
                                            {
                                                if (TempDataset.Tables[0].Rows[InnerCounter]["PasswordComboBox"] == DBNull.Value || !TempDataset.Tables[0].Rows[InnerCounter]["PasswordComboBox"].ToString().Contains("CPR"))
                                                {
                                                    PasswordOK = true;
                                                }
                                            }
                                        }
                                    }
                                    if (PasswordOK && PasswordInStr)
                                    {
                                        string GeneratedPassword = (await GeneratePassword(new List<string> { UserName }, false, null)).First().Value;

                                        HTMLCodeDummy = HTMLCodeDummy.Replace("<Password>", !string.IsNullOrWhiteSpace(GeneratedPassword) ? GeneratedPassword : ReplaceWithEmptyString);
                                    }
                                    else
                                    {
                                        HTMLCodeDummy = HTMLCodeDummy.Replace("<Password>", ReplaceWithEmptyString);
                                    }
                                }
                                // Shows the generated default password only while it still equals
                                // the stored current password and PasswordOK holds. Otherwise the
                                // tag shows eight asterisks. A missing password history counts as
                                // unchanged. If both lookups fail with UMSException, both values
                                // stay "" and the tag becomes empty. Other exceptions propagate.
                                if (PasswordAsterisksInStr)
                                {
                                    string DefaultPwd = "";
                                    try
                                    {
                                        DefaultPwd = (await GeneratePassword(new List<string> { UserName }, false, null)).First().Value;
                                    }
                                    catch (UMSException)
                                    {
                                    }

                                    string CurrentPwd = "";
                                    try
                                    {
                                        CurrentPwd = await GetDeCryptedPassword(UserName, true, LocalSQLDBConnection);
                                    }
                                    catch (UMSException ex)
                                    {
                                        if (ex.ExceptionCode == UMSExceptionCode.UserPasswordHistoryNotFound)
                                        {
                                            CurrentPwd = DefaultPwd;
                                        }
                                    }


                                    if (DefaultPwd == CurrentPwd)
                                    {
                                        HTMLCodeDummy = HTMLCodeDummy.Replace("<Password asterisks>", PasswordOK && !string.IsNullOrWhiteSpace(DefaultPwd) ? DefaultPwd : ReplaceWithEmptyString);
                                    }
                                    else
                                    {
                                        HTMLCodeDummy = HTMLCodeDummy.Replace("<Password asterisks>", @"********");
                                    }
                                }

                                if (AfdelingInStr)
                                {
                                    Department = getString("AfdelingsNavn", true);
                                    HTMLCodeDummy = HTMLCodeDummy.Replace("<Department>", !string.IsNullOrWhiteSpace(Department) ? Department : ReplaceWithEmptyString);
                                }
                                if (LokationInStr)
                                {
                                    Location = getString("Lokation", true);
                                    HTMLCodeDummy = HTMLCodeDummy.Replace("<Location>", !string.IsNullOrWhiteSpace(Location) ? Location : ReplaceWithEmptyString);
                                }

                                if (HomeDriveLetterInStr || HomeFolderPathInStr || EmailInStr || OfficeInStr || DescriptionInStr || ProfilePathInStr || UPNInStr || NetBiosNameInStr)
                                {
                                    // The DirectoryEntry is reused while consecutive rows share a
                                    // domain. It is replaced, and the old one disposed, when the
                                    // domain changes. First() throws when no domain account
                                    // matches FQDNAddUser.
                                    if (UserOldDomain != TempDataset.Tables[0].Rows[InnerCounter]["FQDNAddUser"].ToString())
                                    {
                                        DomainAccount domainAccount = DomainAccounts.First(x => x.Domain == TempDataset.Tables[0].Rows[InnerCounter]["FQDNAddUser"].ToString());
                                        Entry?.Dispose();
                                        Entry = new DirectoryEntry("LDAP://" + domainAccount.Domain, domainAccount.Domain + "\\" + domainAccount.Username, domainAccount.Password);
                                        UserOldDomain = TempDataset.Tables[0].Rows[InnerCounter]["FQDNAddUser"].ToString();
                                    }
                                }


                                if (HomeDriveLetterInStr || HomeFolderPathInStr || EmailInStr || OfficeInStr || DescriptionInStr || ProfilePathInStr || UPNInStr)
                                {
                                    if (Entry != null)
                                    {
                                        User = AD_WEB.GetUserInfoNew(UserName, Entry);
                                    }
                                }



                                if (HomeDriveLetterInStr)
                                {
                                    ReplaceUserProperty("<HomeDriveLetter>", "homeDrive", false);
                                }
                                if (HomeFolderPathInStr)
                                {
                                    ReplaceUserProperty("<HomeDrivePath>", "homeDirectory", false);
                                }
                                if (ProfilePathInStr)
                                {
                                    ReplaceUserProperty("<ProfilePath>", "profilePath", false);
                                }
                                if (EmailInStr)
                                {
                                    ReplaceUserProperty("<Email>", "mail", false);
                                }
                                if (OfficeInStr)
                                {
                                    ReplaceUserProperty("<Office>", "physicalDeliveryOfficeName", true);
                                }
                                if (DescriptionInStr)
                                {
                                    ReplaceUserProperty("<Description>", "Description", true);
                                }


                                if (UPNInStr)
                                {
                                    UPN = "";
                                    if (User != null)
                                    {
                                        string UserPrincipalName;

                                        if (User.Properties["userPrincipalName"]?.Count > 0)
                                        {
                                            UserPrincipalName = User.Properties["userPrincipalName"][0].ToString().Replace("<", "&lt;").Replace(">", "&gt;");
                                            UPN = UserPrincipalName;
                                        }
                                        else
                                        {
                                            UserPrincipalName = null;
                                        }
                                        if (!string.IsNullOrWhiteSpace(UserPrincipalName))
                                            HTMLCodeDummy = HTMLCodeDummy.Replace("<UPN>", UserPrincipalName);
                                    }
                                }
                                User = null;
                                if (NetBiosNameInStr)
                                {
                                    // Derived from the current DirectoryEntry's path, so it
                                    // follows the row's domain.
                                    NetBiosName = "";
                                    if (Entry != null)
                                    {
                                        NetBiosName = AD_WEB.GetNetBiosName(Entry.Path, Entry);
                                    }

                                    HTMLCodeDummy = HTMLCodeDummy.Replace("<NetBiosName>", !string.IsNullOrWhiteSpace(NetBiosName) ? NetBiosName : ReplaceWithEmptyString);
                                }


                                // Falls back to the userPrincipalName stored in the database when
                                // AD supplied none or there was no entry.
                                if (UPNInStr && string.IsNullOrWhiteSpace(UPN))
                                {
                                    AD_Attribute uPNAttribute = await GetADAttributeFromDB(UserName, "userPrincipalName", "User");
                                    if (uPNAttribute == null)
                                    {
                                        UPN = ReplaceWithEmptyString;
                                    }
                                    else
                                    {
                                        UPN = uPNAttribute.Value;
                                    }
                                    HTMLCodeDummy = HTMLCodeDummy.Replace("<UPN>", UPN != ReplaceWithEmptyString ? UPN : ReplaceWithEmptyString);
                                }


                                // Values come from the per-user Min() rows. A user without such a
                                // row gets the empty replacement for every field.
                                if (DBFieldsInStr)
                                {
                                    DataRow DBFieldRow = DBFieldRows.Find(x => x["UserName"].ToString() == UserName);
                                    foreach (string DBField in DBFields)
                                    {
                                        if (DBFieldRow != null)
                                        {
                                            string DBFieldValue = DBFieldRow[DBField] != DBNull.Value ? DBFieldRow[DBField].ToString() : "";

                                            if (DBFieldValue != null)
                                            {
                                                HTMLCodeDummy = HTMLCodeDummy.Replace("<" + DBField + ">", DBFieldValue);
                                                continue;
                                            }
                                        }

                                        HTMLCodeDummy = HTMLCodeDummy.Replace("<" + DBField + ">", ReplaceWithEmptyString);
                                    }
                                }









                                // Counts the cells in the current table row. It resets when the
                                // row is closed and after each flush.
                                TableColumnsCounter++;

                                if (TableInStr)
                                {
                                    HTMLCodeDummy += "</td>";
                                }
                                else if (!ListInStr)
                                {
                                    // Plain letters render one user per pass, so each letter is
                                    // appended on its own. The column, row and page counters below
                                    // are used only by tables and lists.
                                    break;
                                }

                                if (TableInStr && TableColumnsCounter == TableColumns)
                                {
                                    HTMLCodeDummy += "</tr>";
                                    TableRowsCounter++;
                                    TableColumnsCounter = 0;
                                    if (TableRowsCounter == TableRows)
                                    {
                                        if (InnerCounter != (TempDataset.Tables[0].Rows.Count - 1))
                                        {
                                            // Closes the table, inserts a page break and opens a
                                            // new table with the same width and attributes. This
                                            // is skipped after the last row. <PageRowCount> tags
                                            // left in the buffer get this page's count.
                                            HTMLCodeDummy += "</table>" + PageBreakStr + "<table style=\"width:" + TableWidthInPercent.ToString() + "%;\" " + TableParams + " > ";
                                            HTMLCodeDummy = HTMLCodeDummy.Replace("<PageRowCount>", PageRowCount.ToString());
                                            PageRowCounter = 0;
                                            PageRowCount = 0;
                                        }
                                        TableRowsCounter = 0;
                                    }
                                }


                                if (ListInStr)
                                {
                                    ListRowsCounter++;
                                    if (ListRowsCounter == ListRows)
                                    {
                                        if (InnerCounter != (TempDataset.Tables[0].Rows.Count - 1))
                                        {
                                            // Closes the page with the text after the list,
                                            // inserts the break and reopens with the text before
                                            // the list. This is skipped after the last row so no
                                            // empty page trails the output. Every <PageRowCount>
                                            // still left in the buffer belongs to this page and
                                            // gets its count.
                                            HTMLCodeDummy += ListStrAfter + PageBreakStr + ListStrBefore;
                                            HTMLCodeDummy = HTMLCodeDummy.Replace("<PageRowCount>", PageRowCount.ToString());
                                            PageRowCounter = 0;
                                            PageRowCount = 0;
                                        }
                                        ListRowsCounter = 0;
                                    }
                                }
                            }
                        }
                        // This is reached only by rows that did not break. After a break, Counter
                        // still holds the previous index, so the next pass can start on the row
                        // just rendered. The OldTableUsername check then skips that row.
                        Counter = InnerCounter;
                    }





                    // Flushes the current block. OldUsername stops a user from being appended
                    // twice when a plain-mode pass revisits a row already rendered. In plain mode
                    // an empty HTMLCodeDummy, such as a user whose type was filtered out, appends
                    // nothing.
                    if (OldUsername != UserName && (TableInStr || ListInStr || HTMLCodeDummy != ""))
                    {
                        OldUsername = UserName;

                        if (TableInStr)
                        {
                            if (HTMLCodeDummy.Length > 4)
                            {
                                // Compares the last five characters with "</tr>". When the final
                                // row is still open, it is padded with empty cells up to
                                // TableColumns and closed. The Length > 4 check guarantees at
                                // least five characters.
                                if (HTMLCodeDummy.Substring(HTMLCodeDummy.Length - 1 - 4) != "</tr>")
                                {
                                    while (TableColumnsCounter < TableColumns)
                                    {
                                        HTMLCodeDummy += "<td style=\"width:" + TableColumnWidthInPercent.ToString() + "%;\">&nbsp;</td>";
                                        TableColumnsCounter++;
                                    }
                                    HTMLCodeDummy += "</tr>";
                                }
                            }
                            // The table wrapper uses the same width and extra attributes as the
                            // tables opened at page breaks.
                            HTMLCodeDummy = "<table style=\"width:" + TableWidthInPercent.ToString() + "%;\" " + TableParams + "> " + HTMLCodeDummy + "</table>";
                        }
                        TableRowsCounter = 0;
                        TableColumnsCounter = 0;
                        ListRowsCounter = 0;
                        // The template's <Pagebreak> tag becomes the class's PageBreakStr.
                        HTMLCodeDummy = HTMLCodeDummy.Replace("<Pagebreak>", PageBreakStr);

                        if (IncludePageBreaks)
                        {
                            HTMLCodeAll.Append(PageBreakStr);
                        }

                        if (TableInStr)
                        {
                            HTMLCodeAll.Append(HTMLCode.Replace("<TableInStr>", HTMLCodeDummy));
                        }
                        else if (ListInStr)
                        {
                            HTMLCodeAll.Append(HTMLCode.Replace("<ListInStr>", HTMLCodeDummy));
                        }
                        else
                        {
                            HTMLCodeAll.Append(HTMLCodeDummy);
                            // Plain mode clears the buffer after each letter. Table and list
                            // buffers are consumed by their single flush.
                            HTMLCodeDummy = "";
                        }
                    }

                    Counter++;
                }

                // These are the counters not replaced per user or at a page break. Remaining
                // <PageRowCounter> and <PageRowCount> tags get the last page's values, and
                // <RowCount> gets the total number of rendered users.
                HTMLCodeAll = HTMLCodeAll.Replace("<PageRowCounter>", PageRowCounter.ToString());
                HTMLCodeAll = HTMLCodeAll.Replace("<PageRowCount>", PageRowCount.ToString());
                HTMLCodeAll = HTMLCodeAll.Replace("<RowCount>", RowCount.ToString());

                if (!CSVExport)
                {
                    if (HTMLCodeAll.Length > 0)
                    {
                        if (IncludePageBreaks)
                        {
                            // Prepended once, and only for HTML output that has content and page
                            // breaks.
                            HTMLCodeAll.Insert(0, "<p></p><style type=\"text/css\">.pagebreak {   page-break-after: always;} </style>");
                        }
                    }
                }

                Entry?.Dispose();
                return HTMLCodeAll.ToString();
            }

        }



    }
}
