/*
 * Holds shared application definitions: the App enums for menu entries and view choices, a helper
 * that turns plain URLs in text into anchor tags, a mapping from language types to language codes,
 * and plain data classes for errors, processes, domain accounts and mail accounts. MenuType
 * members carry attributes naming their license types and, for some, their user types, so this
 * metadata travels with each value. The classes share no state, and ConvertLinksToHref works only
 * on the string it is given.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using UMS.Common.SMS;
using UMS.EnumAttributes;
using UMS.Licenses;

namespace UMS.Common
{
    public class App
    {
        /// <summary>
        /// Values are set explicitly, so adding or reordering members never shifts existing
        /// numbers. Every member has a Description and an AllowedLicenseType; only some also have
        /// AllowedUserTypes, which limits them to Student or Employee.
        /// </summary>
        public enum MenuType
        {
            [Description("News"), EnumAttributes.AllowedLicenseType(new LicenseTypes[] { LicenseTypes.App_Basic })]
            News = 0,
            [Description("Grades"), EnumAttributes.AllowedLicenseType(new LicenseTypes[] { LicenseTypes.App_Basic }), EnumAttributes.AllowedUserTypes(new UserTypes[] { UserTypes.Student })]
            Grades = 1,
            [Description("Timetable"), EnumAttributes.AllowedLicenseType(new LicenseTypes[] { LicenseTypes.App_Basic })]
            Timetable = 2,
            [Description("Homework"), EnumAttributes.AllowedLicenseType(new LicenseTypes[] { LicenseTypes.App_Basic })]
            Homework = 3,
            [Description("Absence Registration"), EnumAttributes.AllowedLicenseType(new LicenseTypes[] { LicenseTypes.App_Absence }), EnumAttributes.AllowedUserTypes(new UserTypes[] { UserTypes.Employee })]
            AbsenceRegistration = 4,
            /// <summary>
            /// StudentCard and EmployeeCard share the Student_Card license and differ only in their
            /// allowed user type.
            /// </summary>
            [Description("StudentCard"), EnumAttributes.AllowedLicenseType(new LicenseTypes[] { LicenseTypes.Student_Card }), EnumAttributes.AllowedUserTypes(new UserTypes[] { UserTypes.Student })]
            StudentCard = 5,
            [Description("EmployeeCard"), EnumAttributes.AllowedLicenseType(new LicenseTypes[] { LicenseTypes.Student_Card }), EnumAttributes.AllowedUserTypes(new UserTypes[] { UserTypes.Employee })]
            EmployeeCard = 6,
            /// <summary>
            /// Parking is the only member that lists several license types: ParkZone, APCOA,
            /// CityParking or QPark.
            /// </summary>
            [Description("Parking"), EnumAttributes.AllowedLicenseType(new LicenseTypes[] { LicenseTypes.ParkZone, LicenseTypes.APCOA, LicenseTypes.CityParking, LicenseTypes.QPark })]

            Parking = 7,
            [Description("User Information"), EnumAttributes.AllowedLicenseType(new LicenseTypes[] { LicenseTypes.UserInfo })]
            UserInformation = 8,
            [Description("Absence User Statistic"), EnumAttributes.AllowedLicenseType(new LicenseTypes[] { LicenseTypes.Absence }), EnumAttributes.AllowedUserTypes(new UserTypes[] { UserTypes.Student })]
            AbsenceUserStatistic = 9,
            [Description("Link Collection"), EnumAttributes.AllowedLicenseType(new LicenseTypes[] { LicenseTypes.Links })]
            LinkCollection = 10,
            [Description("Sms Send"), EnumAttributes.AllowedLicenseType(new LicenseTypes[] { LicenseTypes.SMS_Web }), EnumAttributes.AllowedUserTypes(new UserTypes[] { UserTypes.Employee })]
            SmsSend = 11,
            [Description("Change Password"), EnumAttributes.AllowedLicenseType(new LicenseTypes[] { LicenseTypes.Reset_Password })]
            ChangePassword = 12,
            [Description("Report Absence"), EnumAttributes.AllowedLicenseType(new LicenseTypes[] { LicenseTypes.Absence }), EnumAttributes.AllowedUserTypes(new UserTypes[] { UserTypes.Student })]
            ReportAbsence = 13,
            [Description("School Information"), EnumAttributes.AllowedLicenseType(new LicenseTypes[] { LicenseTypes.App_Basic })]
            SchoolInformation = 14,
            [Description("Sms Alert"), EnumAttributes.AllowedLicenseType(new LicenseTypes[] { LicenseTypes.SMS_Alert }), EnumAttributes.AllowedUserTypes(new UserTypes[] { UserTypes.Employee })]
            SmsAlert = 15,
            [Description("Lending"), EnumAttributes.AllowedLicenseType(new LicenseTypes[] { LicenseTypes.Boss })]
            Lending = 16,
            [Description("Vouchers"), EnumAttributes.AllowedLicenseType(new LicenseTypes[] { LicenseTypes.UserInfo }), EnumAttributes.AllowedUserTypes(new UserTypes[] { UserTypes.Student })]
            Vouchers = 17,
            [Description("QR Attendance"), EnumAttributes.AllowedLicenseType(new LicenseTypes[] { LicenseTypes.Absence }), EnumAttributes.AllowedUserTypes(new UserTypes[] { UserTypes.Student })]
            QrAttendance = 18
        }

        public enum AbsencePage
        {
            [Description("Graphs")]
            Graphs = 0,
            [Description("Occurrences")]
            Occurrences = 1,
            [Description("Courses")]
            Courses = 2,
            [Description("Activities")]
            Activities = 3
        }

        /// <summary>
        /// Numbering starts at 1, so default(GradesViewType), which is 0, matches no named member.
        /// </summary>
        public enum GradesViewType
        {
            [Description("Day")]
            Day = 1,
            [Description("Course")]
            Course = 2,
            [Description("Period")]
            Period = 3,
            [Description("Type")]
            Type = 4
        }

        public enum StudentCardViewType
        {
            [Description("Default")]
            Default = 0,
            [Description("Option 1")]
            Option1 = 1,
            [Description("Option 2")]
            Option2 = 2
        }
    }

    public static class GlobalUMSVariables
    {
        public const string FindURLs = "((?>(((?<!>)http(s)?://)|((?<!>http(s)?://)www\\.)|((?<!>)www\\.))([\\w+?\\.\\w+])+([a-zA-Z0-9\\~\\!\\@\\#\\$\\%\\^\\&amp;\\*\\(\\)_\\-\\=\\+\\\\\\/\\?\\.\\:\\;\\'\\,]*)?)(?!</a>))(?=(?:(href=[^\"]*\"[^\"]*\")*[^\"]*)$)";
       
        public static string ConvertLinksToHref(string str)
        {
            Regex regx = new Regex(FindURLs, RegexOptions.IgnoreCase);
            // Matches are found once on the original text and come back in left-to-right order,
            // which the offset bookkeeping below relies on.
            MatchCollection matches = regx.Matches(str);

            // Offset records how much the string has grown from earlier replacements, so original
            // match indexes can be mapped onto the edited string.
            int offset = 0;

            foreach (Match match in matches)
            {
                var href = match.Value;
                if (!href.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                    !href.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    // Add "https://" to the beginning of the URL
                    href = "https://" + href;
                }

                string replace = "<a href=\"" + href + "\" target=\"_blank\">" + match.Value + "</a>";
                str = str.Remove(offset + match.Index, match.Length);
                str = str.Insert(offset + match.Index, replace);
                offset = offset + replace.Length - match.Length;
            }

            return str;
        }

        /// <summary>
        /// Maps each listed language type to its code. Both en and any unlisted value give en_US,
        /// and no becomes nb_NO.
        /// </summary>
        public static LanguageCodes Convert_LanguageTypes_To_LanguageCodes(LanguageTypes LanguageType)
        {

            switch (LanguageType)
            {
                case LanguageTypes.da_DK:
                    return LanguageCodes.da_DK;
                case LanguageTypes.en:
                    return LanguageCodes.en_US;
                case LanguageTypes.no:
                    return LanguageCodes.nb_NO;
                case LanguageTypes.fo_FO:
                    return LanguageCodes.fo_FO;
                case LanguageTypes.kl_GL:
                    return LanguageCodes.kl_GL;
                case LanguageTypes.de_DE:
                    return LanguageCodes.de_DE;
                case LanguageTypes.en_AU:
                    return LanguageCodes.en_AU;
                default:
                    return LanguageCodes.en_US;
            }
        }
    }


    /// <summary>
    /// Serialized under an XML element named Error; ErrorNumber defaults to 0 and ErrorText to
    /// empty.
    /// </summary>
    [XmlRoot("Error", IsNullable = true)]

    public class AppCodeError
    {
        public int ErrorNumber { get; set; } = 0;
        public string ErrorText { get; set; } = "";

        /// <summary>
        /// Private, so outside code must supply an error number through the public constructor.
        /// </summary>
        private AppCodeError() { }

        public AppCodeError(int _ErrorNumber, string _ErrorText = "")
        {
            ErrorNumber = _ErrorNumber;
            ErrorText = _ErrorText;
        }
    }

    /// <summary>
    /// Plain record linking an ID and a PID to the UMSPrograms value it belongs to.
    /// </summary>
    public class ProcessInstance
    {
        public int ID;
        public int PID;
        public UMSPrograms UMSProgram;
    }




    /// <summary>
    /// Credential and display settings for one domain, with an optional linked MailAccount that
    /// stays null unless assigned. String properties start empty.
    /// </summary>
    public class DomainAccount
    {
        public int ID { get;  set; }
        public string Description { get;  set; } = "";
        public string Username { get;  set; } = "";
        public string Password { get;  set; } = "";
        public string Domain { get;  set; } = "";
        public string DisplayNameOnWeb { get;  set; } = ""; 
        public bool ShowOnWeb { get;  set; }
        public MailAccount MailAccount { get; set; }
    }

    /// <summary>
    /// Mail server settings. PortNumber starts at 25, UseSSL and UseGraph start false, and
    /// MailProvider takes its enum default.
    /// </summary>
    public class MailAccount
    {

        public int ID { get; set; }
        public string Description { get; set; } = "";

        public string MailAccountFrom { get; set; } = "";
        public string MailAccountTo { get; set; } = "";
        public string MailServer { get; set; } = "";
        public string MailServerUserName { get; set; } = "";
        public string MailServerPassword { get; set; } = "";
        public int PortNumber { get; set; } = 25;
        public bool UseSSL { get; set; }
        public bool UseGraph { get; set; }
        public MailProvider MailProvider { get; set; } 
    }
}
