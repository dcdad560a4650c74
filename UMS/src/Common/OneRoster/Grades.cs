/*
 * Fixed set of grade-level codes held in a HashSet, so membership checks are fast and
 * case-sensitive.
 */
using System.Collections.Generic;

namespace UMS.Common.OneRoster
{
    public class Grades
    {
        public static ICollection<string> Members = new HashSet<string>()
        {
 "IT",
 "PR",
 "PK",
 "TK",
 "KG",
 "01",
 "02",
 "03",
 "04",
 "05",
 "06",
 "07",
 "08",
 "09",
 "10",
 "11",
 "12",
 "13",
 "PS",
 "UG",
 "Other"
        };
    }
}
