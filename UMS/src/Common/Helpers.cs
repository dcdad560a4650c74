using System;

namespace UMS.Common
{
    /// <summary>
    /// One AD attribute rule read from the database, with the value found for a user.
    /// </summary>
    public class AD_Attribute
    {
        public string Name { get; set; } = "";
        public string Value { get; set; } = "";
        public string DBField { get; set; } = "";
        public bool Append { get; set; }
    }

    public static class DateHelper
    {
        public enum DateInterval { Day }

        /// <summary>
        /// Whole days from d1 to d2, counting day boundaries.
        /// </summary>
        public static long DateDiff(DateInterval interval, DateTime d1, DateTime d2)
        {
            return (long)(d2.Date - d1.Date).TotalDays;
        }
    }
}
