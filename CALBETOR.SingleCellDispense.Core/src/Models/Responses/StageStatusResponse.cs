/*
 * Carries the stage status value read from the JSON status field.
 */
using Newtonsoft.Json;

namespace CALBETOR.SingleCellDispense.Core.Models.Responses
{
    public class StageStatusResponse
    {
        [JsonProperty("status")]
        public StageStatus Status { get; set; }
    }
}
