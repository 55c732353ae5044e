/*
 * JSON response with a single success flag for ring pickup.
 */
using Newtonsoft.Json;

namespace Calbetor.Hardware.TissueGripper.Core.Models.Responses
{
    public class GetRingPickupStatusResponse
    {
        [JsonProperty("success")]
        public bool Success { get; set; }
    }
}
