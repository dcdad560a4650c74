/*
 * Two plain settings holders. MetadataOptions groups a program, settings ID, username, SQL text
 * and join options, while Metadata describes one value with its template, static text, field and
 * key parts. Every string property starts non-null.
 */
namespace UMS.Metadata
{
    public class MetadataOptions
    {

        public MetadataPrograms MetadataProgram { get; set; }

        public int SettingsID { get; set; }

        public string Username { get; set; } = "";

        public bool JoinValues { get; set; } = true;

        /// <summary>
        /// JoinValues starts true and Separator starts as ¤ unless a caller sets them.
        /// </summary>
        public string Separator { get; set; } ="¤";

        public string SQLSentence { get; set; } = "";
        public bool UseActivityID { get; set; }
    }
    public class Metadata
    {

        public string Value { get; set; } = "";

        public bool Required { get; set; }

        public bool Upload { get; set; }

        public string ObjectName { get; set; }="";


        public string Template { get; set; } ="";

        public string StaticTextPre { get; set; } = "";

        public string DBField { get; set; } = "";

        public string StaticTextPost { get; set; } = "";



        public bool FoundInTable { get; set; }

        public int TemplateNumber { get; set; }

        public string KeyName { get; set; } = "";


    }
}
