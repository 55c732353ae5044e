/*
 * Request carrying a list of ColorRange entries. As with ColorRange, deserialization goes through
 * its only constructor and matches the colorRanges key.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace CALBETOR.SingleCellDispense.Core.Models.Requests.Color
{
    public class SetRangeColorRequest
    {
        public SetRangeColorRequest(List<ColorRange> colorRanges)
        {
            ColorRanges = colorRanges;
        }

        [JsonProperty("colorRanges")]
        public List<ColorRange> ColorRanges { get; set; }
    }
}
