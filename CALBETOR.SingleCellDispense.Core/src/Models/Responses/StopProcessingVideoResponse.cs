/*
 * Binds a stop-processing reply: the materialMoving flag and a list of image resources, which
 * stays empty if absent.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace CALBETOR.SingleCellDispense.Core.Models.Responses
{
    public class StopProcessingVideoResponse
    {
        [JsonProperty("materialMoving")]
        public bool MaterialMoving { get; set; }

        [JsonProperty("images")]
        public List<SingleCellDetectionImageResource> Images { get; set; } = new List<SingleCellDetectionImageResource>();
    }
}
