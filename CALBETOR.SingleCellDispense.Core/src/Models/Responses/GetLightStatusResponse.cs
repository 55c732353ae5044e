/*
 * Carries the light status flag read from the JSON enabled field.
 */
using Newtonsoft.Json;

namespace CALBETOR.SingleCellDispense.Core.Models.Responses
{
    public class GetLightStatusResponse
    {
        [JsonProperty("enabled")]
        public bool Enabled { get; set; }
    }
}
