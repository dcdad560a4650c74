/*
 * Holds one student's contact, address, date and notification fields as public members, which lets
 * XmlSerializer round-trip the object. The database constructor runs one parameterized query
 * against Students and merges the returned rows into the fields, keeping the first non-empty value
 * for most of them. SaveInfo builds a single SQL batch from another UserInfo: an optional upsert
 * into ExportUserInfoToAdminSystems, an update of Students, and an upsert into
 * ActivitiesSMSPhoneNumbers. Null contact fields are left out of that SQL, so null means "leave
 * unchanged" while an empty string is written. Both methods need a connection the caller has
 * already opened.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Serialization;
using UMS.Common;

namespace UserManagement
{
    /// <summary>
    /// This class is to hold an entire user's info from the SQL Database and by the same hold the information,
    /// so that the info can be accessed easily via code.
    /// -----------------------------------------------------------
    /// How to Use:
    /// Simply input an arguments into the constructor based on your needs, and you are on your way!
    /// -----------------------------------------------------------
    /// </summary>
    [XmlRoot("UserInfo", IsNullable = true)]
    public class UserInfo
    {
        #region Variables
        /// <summary>
        /// These fields default to an empty string, and the reader fills each one only while it is
        /// still blank or whitespace.
        /// </summary>
        public string Username = "";
        public string Domain = "";
        public string UNILogin = "";
        public string FirstName = "";
        public string LastName = "";
        /// <summary>
        /// The eight fields from here through WorkMail default to null rather than "". The reader
        /// assigns each only while it is null, and SaveInfo writes a column only for a non-null
        /// field. A value that is empty in the database therefore stays null and is never written
        /// back.
        /// </summary>
        public string WorkPhoneNumber;
        public string MobilePhone;
        public string PrivateMobilePhone;
        public string PhoneNumber;
        public string PrivateMail;
        public string WorkMobilePhone;
        public string WorkMail;
        public string OtherInfo;
        public string Adress = "";
        public string Place = "";
        public string ZipCode = "";
        public string City = "";
        /// <summary>
        /// The date fields hold the text of a DateTime from the reader. They stay "" when the query
        /// returned its 1900-01-01 placeholder. BirthDay is copied as plain text.
        /// </summary>
        public string StartDate = "";
        public string EndDate = "";
        public string BirthDay = "";
        public string SchoolCommunityHomeRoomNumber = "";
        public string SchoolCommunityHomeStartDate = "";
        public string SchoolCommunityHomeEndDate = "";
        public UserTypes RecordType;
        public bool NeverReceiveSMS;
        /// <summary>
        /// The reader treats 0 as unset and fills this from the first row with a non-zero value.
        /// </summary>
        public int PicturePrivacySetting;
        /// <summary>
        /// LanguageID is not read from the database here. SaveInfo sends it as an int only to the
        /// insert into ActivitiesSMSPhoneNumbers.
        /// </summary>
        public LanguageTypes LanguageID;
        #endregion


        /// <summary>
        /// This is to construct an empty object of type UserInfo.
        /// </summary>
        public UserInfo() { }

        /// <summary>
        /// This is to construct an object of type UserInfo, with a username, reading the user's info from the database.
        /// </summary>
        /// <param name="UserName">Must contain a username, e.g. "user@school.example"</param>
        public UserInfo(SqlConnection localSQLDBConnection, string UserName)
        {
            // IsNull replaces every null with '', 0, 'False' or 1900-01-01, so the reads below
            // never meet DBNull. A student with several Students rows can return several distinct
            // rows. StartDate and EndDate are the earliest and latest of all that student's rows,
            // parsed with style 105. The left join takes the top row whose school-home period
            // covers today; if none does, both dates fall back to 1900-01-01.
            var ReadUserInfoCommand = new SqlCommand(
                                                "\r\n" +
                                                "Declare @username as nvarchar(200) = @UserNameValue\r\n" +
                                                "\r\n" +
                                                "Select Distinct\r\n" +
                                                "IsNull(WorkPhoneNumber, '') As WorkPhoneNumber, IsNull(MobilePhone, '') As MobilePhone\r\n" +
                                                ", IsNull(PrivateMobilePhone, '') As PrivateMobilePhone, IsNull(PhoneNumber, '') As PhoneNumber\r\n" +
                                                ", IsNull(PrivateMail, '') As PrivateMail, IsNull(WorkMobilePhone, '') As WorkMobilePhone\r\n" +
                                                ", IsNull(WorkMail, '') As WorkMail, IsNull(OtherInfo, '') As OtherInfo\r\n" +
                                                ", IsNull(FORNAVNE, '') As FirstName, IsNull(EFTERNAVN, '') As LastName\r\n" +
                                                ", IsNull(Adresse, '') As Adresse, IsNull(Sted, '') As Sted\r\n" +
                                                ", IsNull(PostNummer, '') As PostNummer, IsNull(City, '') As City\r\n" +
                                                ", IsNull(PicturePrivacySetting, 0) As PicturePrivacySetting\r\n" +
                                                ", IsNull(UNILogin, '') As UNILogin\r\n" +
                                                ", IsNull(NeverReceiveSMS, 'False') As NeverReceiveSMS\r\n" +
                                                ", isNull(SchoolCommunityHomeRoomNumber, '') as SchoolCommunityHomeRoomNumber\r\n" +
                                                ", IsNull(Current_Education_StartDate, '1900-01-01') as Current_Education_StartDate, IsNull(current_education_enddate, '1900-01-01') as current_education_enddate\r\n" +
                                                ", IsNull(Schoolhome.SchoolCommunityHomeStartDate, '1900-01-01') as SchoolCommunityHomeStartDate, ISNULL(Schoolhome.SchoolCommunityHomeEndDate, '1900-01-01') as SchoolCommunityHomeEndDate\r\n" +
                                                ", IsNull(Current_SchoolPeriod_StartDate, '1900-01-01') as Current_SchoolPeriod_StartDate, IsNull(Current_SchoolPeriod_EndDate, '1900-01-01') as Current_SchoolPeriod_EndDate\r\n" +

                                                ", IsNull(BirthDay, '') as BirthDay\r\n" +

                                                ", (select min(IsNull(Convert(datetime2, STARTDATO, 105), '1900-01-01')) from students where studienr = @username) as StartDate\r\n" +

                                                ", (select max(IsNull(Convert(datetime2, SLUTDATO, 105), '1900-01-01')) from students where studienr = @username) as EndDate\r\n" +

                                                "From\r\n" +
                                                "Students\r\n" +

                                                "\r\n" +
                                                "Left Join (Select Top 1 Studienr, SchoolCommunityHomeStartDate, SchoolCommunityHomeEndDate \r\n" +
                                                "From Students\r\n" +
                                                "Where\r\n" +
                                                "Convert(Date, GetDate()) Between SchoolCommunityHomeStartDate And SchoolCommunityHomeEndDate\r\n" +
                                                "And StudieNr = @username\r\n" +
                                                ") As Schoolhome On Students.STUDIENR = Schoolhome.STUDIENR \r\n" +

                                                "\r\n" +
                                                "Where\r\n" +
                                                 "Students.StudieNr = @username\r\n"
                                                , localSQLDBConnection);
            // The name goes in as a parameter, never spliced into the SQL text. A null name is
            // sent as an empty string.
            ReadUserInfoCommand.Parameters.AddWithValue("@UserNameValue", UserName ?? "");
            // The reader holds the connection busy until it is closed after the loop. An exception
            // while reading skips that Close.
            var ReadUserInfo = ReadUserInfoCommand.ExecuteReader();

            // Each pass merges one row. A field keeps the first non-empty value it sees, so later
            // rows cannot overwrite it. UNILogin is the exception.
            while (ReadUserInfo.Read())
            {
                // The null-default contact fields test for null. From FirstName on, the fields
                // start as "", so they test IsNullOrWhiteSpace instead.
                if (ReadUserInfo["WorkPhoneNumber"].ToString() != "" && WorkPhoneNumber == null) { WorkPhoneNumber = ReadUserInfo["WorkPhoneNumber"].ToString(); }
                if (ReadUserInfo["MobilePhone"].ToString() != "" && MobilePhone == null) { MobilePhone = ReadUserInfo["MobilePhone"].ToString(); }
                if (ReadUserInfo["PrivateMobilePhone"].ToString() != "" && PrivateMobilePhone == null) { PrivateMobilePhone = ReadUserInfo["PrivateMobilePhone"].ToString(); }
                if (ReadUserInfo["PhoneNumber"].ToString() != "" && PhoneNumber == null) { PhoneNumber = ReadUserInfo["PhoneNumber"].ToString(); }
                if (ReadUserInfo["PrivateMail"].ToString() != "" && PrivateMail == null) { PrivateMail = ReadUserInfo["PrivateMail"].ToString(); }
                if (ReadUserInfo["WorkMobilePhone"].ToString() != "" && WorkMobilePhone == null) { WorkMobilePhone = ReadUserInfo["WorkMobilePhone"].ToString(); }
                if (ReadUserInfo["WorkMail"].ToString() != "" && WorkMail == null) { WorkMail = ReadUserInfo["WorkMail"].ToString(); }
                if (ReadUserInfo["OtherInfo"].ToString() != "" && OtherInfo == null) { OtherInfo = ReadUserInfo["OtherInfo"].ToString(); }
                if (ReadUserInfo["FirstName"].ToString() != "" && string.IsNullOrWhiteSpace(FirstName)) { FirstName = ReadUserInfo["FirstName"].ToString(); }
                if (ReadUserInfo["LastName"].ToString() != "" && string.IsNullOrWhiteSpace(LastName)) { LastName = ReadUserInfo["LastName"].ToString(); }
                if (ReadUserInfo["Adresse"].ToString() != "" && string.IsNullOrWhiteSpace(Adress)) { Adress = ReadUserInfo["Adresse"].ToString(); }
                if (ReadUserInfo["Sted"].ToString() != "" && string.IsNullOrWhiteSpace(Place)) { Place = ReadUserInfo["Sted"].ToString(); }
                if (ReadUserInfo["PostNummer"].ToString() != "" && string.IsNullOrWhiteSpace(ZipCode)) { ZipCode = ReadUserInfo["PostNummer"].ToString(); }
                if (ReadUserInfo["City"].ToString() != "" && string.IsNullOrWhiteSpace(City)) { City = ReadUserInfo["City"].ToString(); }

                // The query turns a missing date into 1900-01-01. A date is stored only when
                // DateHelper.DateDiff at Day interval against that date is non-zero and the field
                // is still blank. For example, 2020-08-15 is stored as text, while the placeholder
                // leaves StartDate as "". The text comes from DateTime.ToString, so it follows the
                // current culture.
                if (DateHelper.DateDiff(DateHelper.DateInterval.Day, Convert.ToDateTime(ReadUserInfo["StartDate"]).Date, new DateTime(1900, 1, 1)) != 0 && string.IsNullOrWhiteSpace(StartDate)) { StartDate = ReadUserInfo["StartDate"].ToString(); }
                if (DateHelper.DateDiff(DateHelper.DateInterval.Day, Convert.ToDateTime(ReadUserInfo["StartDate"]).Date, new DateTime(1900, 1, 1)) != 0 && string.IsNullOrWhiteSpace(StartDate)) { StartDate = ReadUserInfo["StartDate"].ToString(); }

                // EndDate already holds the latest SLUTDATO for the student, so every row carries
                // the same value.
                if (DateHelper.DateDiff(DateHelper.DateInterval.Day, Convert.ToDateTime(ReadUserInfo["EndDate"]).Date, new DateTime(1900, 1, 1)) != 0 && string.IsNullOrWhiteSpace(EndDate)) { EndDate = ReadUserInfo["EndDate"].ToString(); }
                
                // These two come from the Schoolhome join, so they are non-placeholder only when
                // today lies inside a school-home period.
                if (DateHelper.DateDiff(DateHelper.DateInterval.Day, Convert.ToDateTime(ReadUserInfo["SchoolCommunityHomeStartDate"]).Date, new DateTime(1900, 1, 1)) != 0 && string.IsNullOrWhiteSpace(SchoolCommunityHomeStartDate)) { SchoolCommunityHomeStartDate = ReadUserInfo["SchoolCommunityHomeStartDate"].ToString(); }
                if (DateHelper.DateDiff(DateHelper.DateInterval.Day, Convert.ToDateTime(ReadUserInfo["SchoolCommunityHomeEndDate"]).Date, new DateTime(1900, 1, 1)) != 0 && string.IsNullOrWhiteSpace(SchoolCommunityHomeEndDate)) { SchoolCommunityHomeEndDate = ReadUserInfo["SchoolCommunityHomeEndDate"].ToString(); }
                if (ReadUserInfo["BirthDay"].ToString() != "" && string.IsNullOrWhiteSpace(BirthDay)) { BirthDay = ReadUserInfo["BirthDay"].ToString(); }

                if (ReadUserInfo["SchoolCommunityHomeRoomNumber"].ToString() != "" && string.IsNullOrWhiteSpace(SchoolCommunityHomeRoomNumber)) { SchoolCommunityHomeRoomNumber = ReadUserInfo["SchoolCommunityHomeRoomNumber"].ToString(); }
                // The casts need the columns to be bit and int. Once any row reports true, the
                // flag stays true.
                if ((bool)ReadUserInfo["NeverReceiveSMS"] && NeverReceiveSMS == false) { NeverReceiveSMS = (bool)ReadUserInfo["NeverReceiveSMS"]; }
                if ((int)ReadUserInfo["PicturePrivacySetting"] != 0 && PicturePrivacySetting == 0) { PicturePrivacySetting = (int)ReadUserInfo["PicturePrivacySetting"]; }
                // This has no blank check on the field, so every row with a non-empty UNILogin
                // overwrites it, and the last such row wins.
                if (ReadUserInfo["UNILogin"].ToString() != "") { UNILogin = ReadUserInfo["UNILogin"].ToString(); }
            }
            // Username is set even when no rows were returned. The object then keeps only its
            // defaults.
            ReadUserInfo.Close();
            Username = UserName;
        }

        /// <summary>
        /// Saves the values of UserInfoObject, not of the instance it is called on. Every SQL
        /// fragment references a parameter that is added further down under the same non-null test.
        /// </summary>
        public async Task SaveInfo(UserInfo UserInfoObject, SqlConnection localSQLDBConnection, bool ExportToAdminSystem)
        {
            var Query = new StringBuilder();
            //Skal ikke exporteres til AdminSystems
            bool Export = true;
            // MobilePhone is not checked. With all seven fields null, the admin-system block is
            // skipped and both updates below change only NeverReceiveSMS and
            // PicturePrivacySetting.
            if (UserInfoObject.WorkPhoneNumber == null && UserInfoObject.PrivateMobilePhone == null && UserInfoObject.PhoneNumber == null && UserInfoObject.PrivateMail == null && UserInfoObject.WorkMobilePhone == null && UserInfoObject.WorkMail == null && UserInfoObject.OtherInfo == null)
                Export = false;

            if (ExportToAdminSystem) //Check if the tables in ADMIN SYSTEMS should be updated
            {
                if (Export)
                {
                    // The SET list opens with DateTimeStamp, so it stays valid even if the comma
                    // removal below hits the last contact field.
                    Query.AppendLine("\r\nUpdate ExportUserInfoToAdminSystems SET\r\nDateTimeStamp = GETDATE(),\r\n");

                    if (UserInfoObject.WorkPhoneNumber != null) { Query.AppendLine("WorkPhoneNumber = @WorkPhoneNumber,"); }
                    if (UserInfoObject.PrivateMobilePhone != null) { Query.AppendLine("PrivateMobilePhone = @PrivateMobilePhone,"); }
                    if (UserInfoObject.PhoneNumber != null) { Query.AppendLine("PhoneNumber = @PhoneNumber,"); }
                    if (UserInfoObject.PrivateMail != null) { Query.AppendLine("PrivateMail = @PrivateMail,"); }
                    if (UserInfoObject.WorkMobilePhone != null) { Query.AppendLine("WorkMobilePhone = @WorkMobilePhone,"); }
                    if (UserInfoObject.WorkMail != null) { Query.AppendLine("WorkMail = @WorkMail,"); }
                    if (UserInfoObject.OtherInfo != null) { Query.AppendLine("OtherInfo = @OtherInfo,"); }

                    // Each AppendLine ends with a comma and Environment.NewLine, so the character
                    // just before the line end is the last comma. Removing it gives valid SQL. For
                    // example, "WorkMail = @WorkMail,\r\n" becomes "WorkMail = @WorkMail\r\n".
                    Query.Remove(Query.Length - Environment.NewLine.Length - 1, 1);
                    // UPDATE followed by IF @@ROWCOUNT=0 INSERT acts as an upsert keyed on
                    // UserName: a row is inserted only when the update matched none.
                    Query.AppendLine("\r\nWhere UserName = @UserName\r\n" +
                          "\r\n" +
                          "IF @@ROWCOUNT=0 \r\n" +
                          "INSERT INTO ExportUserInfoToAdminSystems\r\n" +
                          "(DateTimeStamp,UserName,");

                    // This column list and the VALUES list below must add the same fields in the
                    // same order, or values land in the wrong columns.
                    if (UserInfoObject.WorkPhoneNumber != null) { Query.AppendLine("WorkPhoneNumber,"); }
                    if (UserInfoObject.PrivateMobilePhone != null) { Query.AppendLine("PrivateMobilePhone,"); }
                    if (UserInfoObject.PhoneNumber != null) { Query.AppendLine("PhoneNumber,"); }
                    if (UserInfoObject.PrivateMail != null) { Query.AppendLine("PrivateMail,"); }
                    if (UserInfoObject.WorkMobilePhone != null) { Query.AppendLine("WorkMobilePhone,"); }
                    if (UserInfoObject.WorkMail != null) { Query.AppendLine("WorkMail,"); }
                    if (UserInfoObject.OtherInfo != null) { Query.AppendLine("OtherInfo,"); }

                    // The last appended line ends with a comma. This holds even if no field was
                    // appended, because the "UserName," line ends with one too.
                    Query.Remove(Query.Length - Environment.NewLine.Length - 1, 1);
                    Query.AppendLine(")");

                    Query.AppendLine("VALUES");
                    Query.AppendLine("(GETDATE(),");
                    Query.AppendLine("@UserName,");
                    // Each placeholder here lines up with the column of the same name in the list
                    // above.
                    if (UserInfoObject.WorkPhoneNumber != null) { Query.AppendLine("@WorkPhoneNumber,"); }
                    if (UserInfoObject.PrivateMobilePhone != null) { Query.AppendLine("@PrivateMobilePhone,"); }
                    if (UserInfoObject.PhoneNumber != null) { Query.AppendLine("@PhoneNumber,"); }
                    if (UserInfoObject.PrivateMail != null) { Query.AppendLine("@PrivateMail,"); }
                    if (UserInfoObject.WorkMobilePhone != null) { Query.AppendLine("@WorkMobilePhone,"); }
                    if (UserInfoObject.WorkMail != null) { Query.AppendLine("@WorkMail,"); }
                    if (UserInfoObject.OtherInfo != null) { Query.AppendLine("@OtherInfo,"); }

                    Query.Remove(Query.Length - Environment.NewLine.Length - 1, 1);
                    Query.AppendLine(")");
                }
            }


            //Opdatere relevant data i Students
            Query.AppendLine("UPDATE Students SET ");
            // PrivateMobilePhone is written to both MobilePhone and PrivateMobilePhone. No comma
            // trimming is needed because the fixed NeverReceiveSMS line always follows the last
            // comma. For example, "OtherInfo = @OtherInfo," followed by " NeverReceiveSMS = ..."
            // is valid.
            if (Export)
            {
                if (UserInfoObject.WorkPhoneNumber != null) { Query.AppendLine("WorkPhoneNumber = @WorkPhoneNumber,"); }
                if (UserInfoObject.PrivateMobilePhone != null) { Query.AppendLine("MobilePhone = @PrivateMobilePhone,"); Query.AppendLine("PrivateMobilePhone = @PrivateMobilePhone,"); }
                if (UserInfoObject.PhoneNumber != null) { Query.AppendLine("PhoneNumber = @PhoneNumber,"); }
                if (UserInfoObject.PrivateMail != null) { Query.AppendLine("PrivateMail = @PrivateMail,"); }
                if (UserInfoObject.WorkMobilePhone != null) { Query.AppendLine("WorkMobilePhone = @WorkMobilePhone,"); }
                if (UserInfoObject.WorkMail != null) { Query.AppendLine("WorkMail = @WorkMail,"); }
                if (UserInfoObject.OtherInfo != null) { Query.AppendLine("OtherInfo = @OtherInfo,"); }
            }
            // Students is matched on StudieNr, the same key the constructor reads by.
            Query.AppendLine(" NeverReceiveSMS = @NeverReceiveSMS, PicturePrivacySetting = @PicturePrivacySetting WHERE StudieNr = @UserName");


            #region ActivitiesSMSPhoneNumbers

            // The same upsert pattern as above, keyed on UserName. Only the phone and email
            // columns depend on Export.
            Query.AppendLine("UPDATE ActivitiesSMSPhoneNumbers SET ");
            if (Export)
            {
                if (UserInfoObject.PrivateMobilePhone != null) { Query.AppendLine("PhoneNumber = @PrivateMobilePhone,"); }
                if (UserInfoObject.PrivateMail != null) { Query.AppendLine("Email = @PrivateMail,"); }
            }
            // The INSERT uses @SMSPhoneNumber and @SMSEmail, which are always supplied. The
            // optional @PrivateMobilePhone and @PrivateMail may be absent, so the insert cannot
            // depend on them.
            Query.AppendLine("" +
                  "\r\nNeverReceiveSMS = @NeverReceiveSMS, PicturePrivacySetting = @PicturePrivacySetting\r\n" +
                  "WHERE\r\n" +
                  "UserName = @UserName\r\n" +
                  "\r\n" +
                  "IF @@ROWCOUNT = 0 \r\n" +
                  "    INSERT INTO ActivitiesSMSPhoneNumbers (UserName, PhoneNumber, Email, Language, NeverReceiveSMS, PicturePrivacySetting) \r\n" +
                  "    VALUES (\r\n" +
                  "    @UserName\r\n" +
                  "    , @SMSPhoneNumber\r\n" +
                  "    , @SMSEmail\r\n" +
                  "    , @LanguageID\r\n" +
                  "    , @NeverReceiveSMS\r\n" +
                  "    , @PicturePrivacySetting\r\n" +
                  "    );\r\n"
                  );
            #endregion

            // The whole batch runs as one command, so every referenced parameter must be added.
            var Command = new SqlCommand(Query.ToString(), localSQLDBConnection);
            // A null Username becomes "", matching the constructor's handling of a null name.
            Command.Parameters.AddWithValue("@UserName", UserInfoObject.Username ?? "");
            Command.Parameters.AddWithValue("@NeverReceiveSMS", UserInfoObject.NeverReceiveSMS);
            Command.Parameters.AddWithValue("@PicturePrivacySetting", UserInfoObject.PicturePrivacySetting);
            Command.Parameters.AddWithValue("@LanguageID", (int)UserInfoObject.LanguageID);
            // Blank or whitespace values become "". For example, "  12345678 " becomes "12345678".
            Command.Parameters.AddWithValue("@SMSPhoneNumber", string.IsNullOrWhiteSpace(UserInfoObject.PrivateMobilePhone) ? "" : UserInfoObject.PrivateMobilePhone.Trim());
            Command.Parameters.AddWithValue("@SMSEmail", string.IsNullOrWhiteSpace(UserInfoObject.PrivateMail) ? "" : UserInfoObject.PrivateMail.Trim());
            // Stored values are trimmed. A field set to "" is still written, which clears the
            // column, since only null leaves it unchanged.
            if (UserInfoObject.WorkPhoneNumber != null) { Command.Parameters.AddWithValue("@WorkPhoneNumber", UserInfoObject.WorkPhoneNumber.Trim()); }
            if (UserInfoObject.PrivateMobilePhone != null) { Command.Parameters.AddWithValue("@PrivateMobilePhone", UserInfoObject.PrivateMobilePhone.Trim()); }
            if (UserInfoObject.PhoneNumber != null) { Command.Parameters.AddWithValue("@PhoneNumber", UserInfoObject.PhoneNumber.Trim()); }
            if (UserInfoObject.PrivateMail != null) { Command.Parameters.AddWithValue("@PrivateMail", UserInfoObject.PrivateMail.Trim()); }
            if (UserInfoObject.WorkMobilePhone != null) { Command.Parameters.AddWithValue("@WorkMobilePhone", UserInfoObject.WorkMobilePhone.Trim()); }
            if (UserInfoObject.WorkMail != null) { Command.Parameters.AddWithValue("@WorkMail", UserInfoObject.WorkMail.Trim()); }
            if (UserInfoObject.OtherInfo != null) { Command.Parameters.AddWithValue("@OtherInfo", UserInfoObject.OtherInfo.Trim()); }
            // One asynchronous round trip runs every statement in the batch in the order they were
            // appended.
            await Command.ExecuteNonQueryAsync();
        }




    }
}
