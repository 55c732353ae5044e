/*
 * Request carrying a single float target pressure.
 */
using Newtonsoft.Json;

namespace CALBETOR.SingleCellDispense.Core.Models.Requests
{
    public class TargetPressureStateRequest
    {
        [JsonProperty("target")]
        public float Target { get; set; }
    }
}
