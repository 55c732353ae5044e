/*
 * Carries a single Z head reading from the JSON value field.
 */
using Newtonsoft.Json;

namespace CALBETOR.SingleCellDispense.Core.Models.Responses
{
    public class ZHeadValueResponse
    {
        [JsonProperty("value")]
        public double Value { get; set; }
    }
}
