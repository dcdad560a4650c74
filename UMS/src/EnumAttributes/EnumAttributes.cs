/*
 * Defines attributes that attach lists of allowed programs, license types, user types, admin
 * systems or object types to members. It also defines DBFieldAttribute, which describes a database
 * field for a property. Each list attribute stores the array passed to its constructor as-is
 * behind a private setter, so the reference is fixed but the array stays shared with the caller.
 */
using System;
using System.Linq;
using UMS.Common;
using UMS.Licenses;

namespace UMS.EnumAttributes
{
    [AttributeUsage(AttributeTargets.All)]
    public class AllowedUMSProgramsAttribute : Attribute
    {
        public UMSPrograms[] UmsProgram { get; private set; }

        public AllowedUMSProgramsAttribute(UMSPrograms[] umsProgram)
        {
            UmsProgram = umsProgram;
        }
    }

    [AttributeUsage(AttributeTargets.All)]
    public class AllowedLicenseTypeAttribute : Attribute
    {
        public LicenseTypes[] LicenseType { get; private set; }

        public AllowedLicenseTypeAttribute(LicenseTypes[] licenseType)
        {
            LicenseType = licenseType;
        }
    }



    [AttributeUsage(AttributeTargets.All)]
    public class AllowedUserTypesAttribute : Attribute
    {
        public UserTypes[] UserTypes { get; private set; }

        public AllowedUserTypesAttribute(UserTypes[] UserTypes)
        {
            this.UserTypes = UserTypes;
        }
    }

    /// <summary>
    /// This class and AllowedObjectTypesAttribute have no AttributeUsage, so the defaults apply:
    /// any target, one use per member, inherited.
    /// </summary>
    public class AllowedAdminSystemsAttribute : Attribute
    {
        public AdminSystems[] AdminSystem { get; private set; }

        public AllowedAdminSystemsAttribute(AdminSystems[] AdminSystem)
        {
            this.AdminSystem = AdminSystem;
        }
    }

    public class AllowedObjectTypesAttribute : Attribute
    {
        /// <summary>
        /// AdminSystem here holds ObjectTypes values.
        /// </summary>
        public ObjectTypes[] AdminSystem { get; private set; }

        public AllowedObjectTypesAttribute(ObjectTypes[] AdminSystem)
        {
            this.AdminSystem = AdminSystem;
        }
    }



    /// <summary>
    /// May appear several times on one property; AllowNull starts true and FieldLength starts at 0
    /// unless set.
    /// </summary>
    [AttributeUsage(validOn: AttributeTargets.Property,Inherited =true,AllowMultiple =true)]
    public class DBFieldAttribute : Attribute
    {
        public string FieldName { get; set; }

        public int FieldLength { get; set; }

        public Boolean AllowNull { get; set; } = true;
    }
}
