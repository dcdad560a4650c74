/*
 * Pairs one license type with the date and time it expires.
 */
using System;

namespace UMS.Licenses
{
    public class License
    {

        public LicenseTypes LicenseType { get; set; }

        public DateTime ExpiresOn { get; set; }
    }
}
