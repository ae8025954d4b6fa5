/*
 * Holds one event log entry's message, type, source and time; DateString renders the time as
 * yyyy/MM/dd HH:mm:ss.
 */
namespace Brateria.Enterprise.Core
{
    public class EventLogInfo
    {

        public string Message { get; set; }
        public string Type { get; set; }
        public DateTime Date { get; set; }
        public string DateString { get { return Date.ToString("yyyy/MM/dd HH:mm:ss"); } }
        public string Source { get; set; }

    }
}
