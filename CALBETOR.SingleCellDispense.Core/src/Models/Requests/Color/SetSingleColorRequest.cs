/*
 * Request setting one RGB colour. Each channel is an int, and no range is enforced here.
 */
using Newtonsoft.Json;

namespace CALBETOR.SingleCellDispense.Core.Models.Requests.Color
{
    public class SetSingleColorRequest
    {
        [JsonProperty("red")]
        public int Red { get; set; }

        [JsonProperty("green")]
        public int Green { get; set; }

        [JsonProperty("blue")]
        public int Blue { get; set; }
    }
}
