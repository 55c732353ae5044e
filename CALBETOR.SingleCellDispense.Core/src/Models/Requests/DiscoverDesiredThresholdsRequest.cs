/*
 * Request for a threshold discovery run. The defaults of 60 seconds and bin size 50 apply when the
 * JSON omits those keys.
 */
using Newtonsoft.Json;

namespace CALBETOR.SingleCellDispense.Core.Models.Requests
{
    public class DiscoverDesiredThresholdsRequest
    {
        [JsonProperty("seconds")]
        public double Seconds { get; set; } = 60;

        /// <summary>
        /// Not nullable, so an omitted key reads as 0.
        /// </summary>
        [JsonProperty("pressureOverride")]
        public float PressureOverride { get; set; }

        /// <summary>
        /// How many impedance events form a bin.
        /// </summary>
        [JsonProperty("binSize")]
        public int BinSize { get; set; } = 50;
    }
}
