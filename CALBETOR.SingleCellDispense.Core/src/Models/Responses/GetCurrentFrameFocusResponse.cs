/*
 * Holds the focus score read from the JSON score field.
 */
using Newtonsoft.Json;

namespace CALBETOR.SingleCellDispense.Core.Models.Responses
{
    public class GetCurrentFrameFocusResponse
    {
        [JsonProperty("score")]
        public double Score {get;set;}
    }
}
