/*
 * Connection settings for the SCD tool service: an address string and a port that defaults to 5000
 * when omitted.
 */
using Newtonsoft.Json;

namespace CALBETOR.SingleCellDispense.Core.Models
{
    public class SCDServiceSettings
    {
        [JsonProperty("scdToolServiceAddress")]
        public string ScdToolServiceAddress { get; set; }

        [JsonProperty("scdToolServicePort")]
        public int ScdToolServicePort { get; set; } = 5000;
    }
}
