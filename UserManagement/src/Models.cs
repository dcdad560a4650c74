using System.Collections.Generic;
using System.Data;

namespace Utilities
{
    /// <summary>
    /// Address and phone details of a user; each field keeps the first non-empty value found.
    /// </summary>
    public class UserInformation
    {
        public string AfgangsDato { get; set; }
        public string City { get; set; }
        public string PostalCode { get; set; }
        public string Area { get; set; }
        public string Street { get; set; }
        public string PhoneNumber { get; set; }
        public string MobilePhone { get; set; }
        public string InternalPhone { get; set; }
    }

    /// <summary>
    /// One cached result set of GetValueFromStudentsTable with the lookup it was read for.
    /// </summary>
    public class ValuesFromTable
    {
        public string Column { get; set; }
        public UMS.Common.UserTypes? UserType { get; set; }
        public bool Ascending { get; set; }
        public bool UseStudents_Before_Criteria { get; set; }
        public string Template { get; set; }
        public IEnumerable<DataRow> Values { get; set; }
    }
}
