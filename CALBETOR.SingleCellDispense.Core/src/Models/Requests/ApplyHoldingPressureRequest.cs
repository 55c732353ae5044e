/*
 * Holding pressure request with an integer value. Clients must send it under the exact key
 * pressue.
 */
using Newtonsoft.Json;

namespace CALBETOR.SingleCellDispense.Core.Models.Requests
{
    public class ApplyHoldingPressureRequest
    {
        [JsonProperty("pressue")]
        public int Pressure { get; set; }
    }
}
