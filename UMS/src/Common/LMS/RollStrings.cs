/*
 * Carries two string fragments, Where and Join, each starting as an empty string.
 */
namespace UMS.Common.LMS
{
    public class RollStrings
    {
        public string Where = "";
        public string Join = "";
    }
}
