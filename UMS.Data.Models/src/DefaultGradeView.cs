using System;


namespace UMS.Data.Models
{
    /// <summary>
    /// Defines the default view type for grades.
    /// </summary>
    [Obsolete("Use UMS.Common.App.GradesViewType")]
    public enum DefaultGradeView
    {
        /// <summary>
        /// Explicit values start at 1, so the default zero matches no member.
        /// </summary>
        Day = 1,
        Course = 2,
        Period = 3
    }
}
