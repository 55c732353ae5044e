/*
 * Same shape as GetLightStatusResponse: one flag bound to the JSON enabled field.
 */
using Newtonsoft.Json;

namespace CALBETOR.SingleCellDispense.Core.Models.Responses
{
    public class GetLightsEnabledResponse
    {
        [JsonProperty("enabled")]
        public bool Enabled { get; set; }
    }
}
