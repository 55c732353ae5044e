/*
 * JSON response with a single enabled flag for the lights.
 */
using Newtonsoft.Json;

namespace Calbetor.Hardware.TissueGripper.Core.Models.Responses
{
    public class GetLightsEnabledResponse
    {
        [JsonProperty("enabled")]
        public bool Enabled { get; set; }
    }
}
