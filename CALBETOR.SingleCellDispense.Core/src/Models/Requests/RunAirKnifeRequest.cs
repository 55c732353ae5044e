/*
 * Request giving the air knife a float pressure and a duration in seconds.
 */
using Newtonsoft.Json;

namespace CALBETOR.SingleCellDispense.Core.Models.Requests
{
    public class RunAirKnifeRequest
    {
        [JsonProperty("pressure")]
        public float Pressure { get; set; }

        [JsonProperty("seconds")]
        public double Seconds { get; set; }
    }
}
