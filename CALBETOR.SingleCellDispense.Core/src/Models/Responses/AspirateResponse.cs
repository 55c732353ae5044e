/*
 * Response reporting only an event count, under the key numEvents.
 */
using Newtonsoft.Json;

namespace CALBETOR.SingleCellDispense.Core.Models.Responses
{
    public class AspirateResponse
    {
        [JsonProperty("numEvents")]
        public int NumEvents { get; set; }
    }
}
