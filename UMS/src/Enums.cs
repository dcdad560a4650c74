/*
 * Enumerations shared by the UMS namespaces: exception codes, license types, program identifiers,
 * language codes, picture sizes, sort orders and Windows logon constants. MetadataPrograms,
 * ModemTypes, SMSStatus, SMSGateWaySolution, EntryTypes, ObjectTypes and AdminSystems have no
 * members, and Product is an empty class.
 */
using System.ComponentModel;

namespace UMS
{
    public enum UMSExceptionCode
    {
        UserNotFound, GroupNotFound, NotFound, SiteNotFound, AccessDenied, FolderNotFound, FileNotFound, ThresholdExceeded,
        WrongOldPassword, PermissionNotFound, NotUpdated, NoUserExistsInStudentsCriteriaTable, NoServiceAccountForDomain, UserPasswordHistoryNotFound
    }
}

namespace UMS.Licenses
{
    public enum LicenseTypes
    {
        App_Basic, App_Absence, Student_Card, ParkZone, APCOA, CityParking, QPark, UserInfo, Absence, Links, SMS_Web, Reset_Password, SMS_Alert, Boss
    }
}

namespace UMS.Metadata
{
    public enum MetadataPrograms { }
}

namespace UMS.Common.Impersonation
{
    /// <summary>
    /// The values equal the Win32 logon type constants of the same names: 5 for a service logon and
    /// 9 for a logon that uses new credentials only for outgoing connections.
    /// </summary>
    public enum LogonType { Service = 5, NewCredentials = 9 }

    public enum SecurityImpersonationLevel { Impersonation = 2 }
}

namespace UMS.Common.SMS
{
    public enum ModemTypes { }
    public enum SMSStatus { }
    public enum SMSGateWaySolution { }
    public enum EntryTypes { }
}

namespace UMS.Common
{
    /// <summary>
    /// Values are those stored in Students.UserTypes_ID.
    /// </summary>
    public enum UserTypes { Employee = 0, Student = 1, MultipleUsers = 2, Guest = 3, ExtraPerson1 = 4, ExtraPerson2 = 5 }

    public enum UMSPrograms
    {
        GoogleApps_Drive, GoogleApps_Sites, GoogleApps_Classroom, Moodle, Moodle_Cohorts, Canvas, Office365_SharePoint, ELearningForce,
        Office365_OneNote_ClassNotebook, itsLearning, Office365_Teams, GoogleApps, GoogleMail, Office365, Office365Mail, AzureAD, AzureMail,
        Studienaevnet, NetdrevDivers, ImportFromLMS
    }

    public enum PictureTypes { UserImage }

    public enum PictureSize { T320x384, T64x84, T128x168, T256x336 }

    public enum ObjectTypes { }

    public enum AdminSystems { }

    /// <summary>
    /// LanguageTypes and LanguageCodes both have seven members with default values 0 to 6, so a
    /// cast between them pairs members by position; for example, LanguageTypes.no (2) becomes
    /// LanguageCodes.nb_NO.
    /// </summary>
    public enum LanguageTypes { da_DK, en, no, fo_FO, kl_GL, de_DE, en_AU }

    public enum LanguageCodes { da_DK, en_US, nb_NO, fo_FO, kl_GL, de_DE, en_AU }

    public enum MailProvider { SMTPServer }

    public enum SortOrder { Surname, Fullname, ID }

    /// <summary>
    /// These agree with the first two LanguageTypes values (da_DK 0, en 1), and the example caller
    /// passes English as the number 1.
    /// </summary>
    public enum Languages { Danish = 0, English = 1 }

    public enum PasswordSystemsName
    {
        /// <summary>
        /// EnumHelper.GetEnumDescription returns this text, which is the same as the member's name.
        /// </summary>
        [Description("None")]
        None = 0
    }

    public class Product { }
}
