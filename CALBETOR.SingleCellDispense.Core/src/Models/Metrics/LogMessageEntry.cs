/*
 * JSON model of a timestamped log message. The empty constructor serves deserialization, and the
 * other sets both fields.
 */
using Newtonsoft.Json;

namespace CALBETOR.SingleCellDispense.Core.Models.Metrics
{
    public class LogMessageEntry
    {
        public LogMessageEntry() { }

        public LogMessageEntry(long timeStamp, string message)
        {
            TimeStamp = timeStamp;
            Message = message;
        }

        [JsonProperty("timeStamp")]
        public long TimeStamp { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }
    }
}
