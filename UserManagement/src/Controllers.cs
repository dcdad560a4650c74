using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using UMS.EnumAttributes;

namespace UMS.Data.Controllers
{
    /// <summary>
    /// Rules for GeneratePassword; the defaults give an 8 to 12 character password with one character of each set.
    /// </summary>
    public class PasswordOptions
    {
        public int MinimumLength { get; set; } = 8;
        public int MaximumLength { get; set; } = 12;
        public int RequireUppercaseCount { get; set; } = 1;
        public int RequireLowercaseCount { get; set; } = 1;
        public int RequireDigitCount { get; set; } = 1;
        public int RequireNonAlphanumericCount { get; set; } = 1;
        public string Uppercase { get; set; } = "ABCDEFGHJKLMNPQRSTUVWXYZ";
        public string Lowercase { get; set; } = "abcdefghijkmnopqrstuvwxyz";
        public string Digit { get; set; } = "23456789";
        public string NonAlphanumeric { get; set; } = "!#%&*+-?";

        /// <summary>
        /// The four sets as they are when read.
        /// </summary>
        public string allChars => Uppercase + Lowercase + Digit + NonAlphanumeric;
    }

    public static class EnumHelper
    {
        /// <summary>
        /// The first DBField mapping of the property, or null when it has none.
        /// </summary>
        public static DBFieldAttribute GetDBFieldAttribute(PropertyInfo property)
        {
            return property.GetCustomAttributes<DBFieldAttribute>(true).FirstOrDefault();
        }

        /// <summary>
        /// The [Description] text of the value, or its name when it has none.
        /// </summary>
        public static string GetEnumDescription(Enum value)
        {
            var attribute = value.GetType().GetField(value.ToString())?.GetCustomAttribute<DescriptionAttribute>();
            return attribute?.Description ?? value.ToString();
        }
    }
}
