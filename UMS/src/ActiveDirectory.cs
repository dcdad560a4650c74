/*
 * Groups Active Directory constants as int-backed enums: access-control and account flags,
 * group-type bits, and error codes tied to password changes.
 */
namespace UMS
{
    public class ActiveDirectory
    {

        public enum ADS
        {
            ADS_RIGHT_DS_CONTROL_ACCESS = 0x00000100,
            ADS_ACETYPE_ACCESS_ALLOWED = 0x0,
            ADS_ACETYPE_ACCESS_DENIED = 1,
            ADS_ACETYPE_ACCESS_ALLOWED_OBJECT = 0x5,
            ADS_ACETYPE_ACCESS_DENIED_OBJECT = 0x6,
            ADS_ACEFLAG_INHERITED_ACE = 0x10,
            ADS_ACEFLAG_OBJECT_TYPE_PRESENT = 0x1,
            ADS_UF_ACCOUNTDISABLE = 0x0002
        }


        public enum GroupType
        {
            GROUP_TYPE_BUILTIN_LOCAL_GROUP = 0x1,
            GROUP_TYPE_ACCOUNT_GROUP = 0x2,
            GROUP_TYPE_RESOURCE_GROUP = 0x4,
            GROUP_TYPE_UNIVERSAL_GROUP = 0x8,
            GROUP_TYPE_APP_BASIC_GROUP = 0x10,
            GROUP_TYPE_APP_QUERY_GROUP = 0x20,
            /// <summary>
            /// 0x80000000 is above int.MaxValue, so the unchecked cast stores it as a negative int.
            /// OR-ing it with UNIVERSAL_GROUP gives 0x80000008, and with ACCOUNT_GROUP gives
            /// 0x80000002.
            /// </summary>
            GROUP_TYPE_SECURITY_ENABLED = unchecked((int)0x80000000),
            GROUP_TYPE_UNIVERSAL_SECURITY_GROUP = (GROUP_TYPE_SECURITY_ENABLED | GROUP_TYPE_UNIVERSAL_GROUP),
            GROUP_TYPE_GLOBAL_SECURITY_GROUP = (GROUP_TYPE_SECURITY_ENABLED | GROUP_TYPE_ACCOUNT_GROUP)

        }

        public enum PasswordErrors
        {
            /// <summary>
            /// Each code is above int.MaxValue, and the unchecked cast keeps it as a negative int,
            /// so it compares directly with a signed int error code.
            /// </summary>
            PasswordDoesNotMeetRules = unchecked((int)0x80131501),
            WrongOldPassword = unchecked((int)0x8007052E),
            NotFound = unchecked((int)0x80072030),
            History = unchecked((int)0x8007202F)
        }

    }
}
