using System.DirectoryServices;
using System.Text.RegularExpressions;

namespace Utilities
{
    /// <summary>
    /// Directory lookups made through the DirectoryEntry the caller hands in, so they use its server
    /// and credentials.
    /// </summary>
    public class AD
    {
        /// <summary>
        /// Finds a user by sAMAccountName under the entry; null when there is none.
        /// </summary>
        public SearchResult GetUserInfoNew(string userName, DirectoryEntry entry)
        {
            using (var searcher = new DirectorySearcher(entry, "(sAMAccountName=" + Escape(userName) + ")"))
                return searcher.FindOne();
        }

        /// <summary>
        /// The domain's NetBIOS name, from the partition (crossRef) whose nCName is the default naming
        /// context of the rootDSE; null when no partition has one. A path without a DN names the
        /// rootDSE, so the entry for "LDAP://server" is searched at base scope to read it.
        /// </summary>
        public string GetNetBiosName(string path, DirectoryEntry entry)
        {
            string domain;
            using (var rootDse = new DirectorySearcher(entry, "(objectClass=*)", new[] { "defaultNamingContext" }, SearchScope.Base))
                domain = rootDse.FindOne().Properties["defaultNamingContext"][0].ToString();
            using (var partitions = new DirectorySearcher(entry, "(&(objectClass=crossRef)(nCName=" + Escape(domain) + ")(nETBIOSName=*))", new[] { "nETBIOSName" }))
                return partitions.FindOne()?.Properties["nETBIOSName"][0].ToString();
        }

        /// <summary>
        /// The user's mail address, "" when the user has none. Throws UMSException (UserNotFound)
        /// when the user is not in the directory.
        /// </summary>
        public string GetPrimaryMailAdressNew(string userName, DirectoryEntry entry)
        {
            var user = GetUserInfoNew(userName, entry) ?? throw new UMS.UMSException(UMS.UMSExceptionCode.UserNotFound);
            return user.Properties["mail"]?.Count > 0 ? user.Properties["mail"][0].ToString() : "";
        }

        /// <summary>
        /// Escapes the characters that are special in an LDAP filter value, e.g. "a*b" becomes "a\2ab".
        /// </summary>
        private static string Escape(string value)
        {
            return Regex.Replace(value, @"[\\*()\0]", m => "\\" + ((int)m.Value[0]).ToString("x2"));
        }
    }
}
