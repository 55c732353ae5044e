/*
 * JSON request body that selects pickup or drop-off analysis and whether an image is included.
 */
using Newtonsoft.Json;

namespace Calbetor.Hardware.TissueGripper.Core.Models.Requests
{
    public class GetBoreAlignmentRequest
    {
        [JsonProperty("includeImage")]
        public bool IncludeImage { get; set; }

        [JsonProperty("action")]
        public BoreAlignmentContext Action { get; set; }
    }
}
