namespace UMS.Data.Models
{
    /// <summary>
    /// One generated text message and where it goes; PhoneNumber stays unset when the user has no valid number.
    /// </summary>
    public class SMS
    {
        public string PhoneNumber { get; set; }
        public string EMail { get; set; }
        public string Domain { get; set; }
        public string Username { get; set; }
        public string Message { get; set; }
        public bool NeverReceiveSMS { get; set; }
    }
}
