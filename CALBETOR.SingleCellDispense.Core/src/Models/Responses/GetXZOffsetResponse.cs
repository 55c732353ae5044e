/*
 * Binds a tip alignment reply from JSON: a confidence level plus X and Z offsets with their
 * maximum values.
 */
using Newtonsoft.Json;

namespace CALBETOR.SingleCellDispense.Core.Models.Responses
{
    public class GetXZOffsetResponse
    {
        [JsonProperty("confidence")]
        public TipAlignmentConfidence Confidence { get; set; }

        /// <summary>
        /// Nullable, so a missing field stays null rather than becoming zero.
        /// </summary>
        [JsonProperty("xOffset")]
        public int? XOffset { get; set; }
        
        [JsonProperty("zOffset")]
        public int? ZOffset { get; set; }
        
        [JsonProperty("maxXOffsetVal")]
        public int? MaxXOffsetVal { get; set; }
        
        [JsonProperty("maxZOffsetVal")]
        public int? MaxZOffsetVal { get; set; }
    }
}
