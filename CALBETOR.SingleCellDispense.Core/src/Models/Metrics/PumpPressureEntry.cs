/*
 * JSON model of one timestamped pump pressure sample held as a float. It uses the same timeStamp
 * key as the other Metrics entries.
 */
using Newtonsoft.Json;

namespace CALBETOR.SingleCellDispense.Core.Models.Metrics
{
    public class PumpPressureEntry
    {
        public PumpPressureEntry() { }

        public PumpPressureEntry(long timeStamp, float pressure)
        {
            TimeStamp = timeStamp;
            Pressure = pressure;
        }

        [JsonProperty("timeStamp")]
        public long TimeStamp { get; set; }

        [JsonProperty("pressure")]
        public float Pressure { get; set; }
    }
}
