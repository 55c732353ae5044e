/*
 * JSON model holding only a timestamp, under the same timeStamp key the other Metrics entries use.
 */
using Newtonsoft.Json;

namespace CALBETOR.SingleCellDispense.Core.Models.Metrics
{
    public class TimeStampEntry
    {
        public TimeStampEntry() { }

        public TimeStampEntry(long timeStamp)
        {
            TimeStamp = timeStamp;
        }

        [JsonProperty("timeStamp")]
        public long TimeStamp { get; set; }
    }
}
