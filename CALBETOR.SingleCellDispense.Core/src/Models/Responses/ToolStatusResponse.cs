/*
 * Carries a tool status bound to the JSON status field; the parameterless constructor lets the
 * JSON reader create it.
 */
using Newtonsoft.Json;

namespace CALBETOR.SingleCellDispense.Core.Models.Responses
{
    public class ToolStatusResponse
    {
        [JsonProperty("status")]
        public ToolStatus Status { get; set; }

        public ToolStatusResponse() {  }

        public ToolStatusResponse(ToolStatus status)
        {
            Status = status;
        }
    }
}
