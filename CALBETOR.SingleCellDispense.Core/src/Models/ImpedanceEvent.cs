/*
 * JSON model of one impedance reading with its timestamp. ImpedanceRangeDiscoveryResults sorts
 * these by timestamp and bins them by value.
 */
using Newtonsoft.Json;

namespace CALBETOR.SingleCellDispense.Core.Models
{
    public class ImpedanceEvent
    {
        public ImpedanceEvent()
        {
        }

        public ImpedanceEvent(long impedanceEventTimestamp, int impedanceValue)
        {
            ImpedanceEventTimestamp = impedanceEventTimestamp;
            ImpedanceValue = impedanceValue;
        }

        [JsonProperty("impedanceEventTimestamp")]
        public long ImpedanceEventTimestamp { get; set; }

        [JsonProperty("impedanceValue")]
        public int ImpedanceValue { get; set; }
    }
}
