/*
 * Request pairing a dispense duration in seconds with a float pressure.
 */
using Newtonsoft.Json;

namespace CALBETOR.SingleCellDispense.Core.Models.Requests
{
    public class DispenseRequest
    {
        [JsonProperty("seconds")]
        public double Seconds { get; set; }

        [JsonProperty("pressure")]
        public float Pressure { get; set; }
    }
}
