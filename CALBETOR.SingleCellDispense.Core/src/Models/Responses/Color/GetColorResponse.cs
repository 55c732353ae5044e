using CALBETOR.SingleCellDispense.Core.Models.Requests.Color;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace CALBETOR.SingleCellDispense.Core.Models.Responses.Color
{
    /// <summary>
    /// Represents the response from a GetColor request.
    /// </summary>
    public class GetColorResponse 
    {
        /// <summary>
        /// Gets or sets the list of color ranges.
        /// </summary>
        [JsonProperty("colorRanges")]
        public List<ColorRange> ColorRanges { get; set; } = new List<ColorRange>();
    }
}
