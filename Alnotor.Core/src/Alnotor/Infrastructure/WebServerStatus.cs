namespace Alnotor.Infrastructure
{
    /// <summary>
    /// State of one data or print web server of a database, as the manager service reports it
    /// (XML-serialised by GetDataServerStatus / GetPrintServerStatus).
    /// </summary>
    public class WebServerStatus
    {
        public enum StatusCode
        {
            Unknown,
            UpdateInProcess,
            Other,
            Deactivated,
            Changing,
            Active,
            Error,
            Inactive
        }

        public StatusCode Code { get; set; }

        public string ErrDescription { get; set; }
    }
}
