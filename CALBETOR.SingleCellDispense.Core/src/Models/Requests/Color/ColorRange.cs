/*
 * One RGB colour applied from Start to End, used in lists by SetRangeColorRequest. There is no
 * parameterless constructor, so Newtonsoft.Json deserializes through this one by matching
 * parameter names to the JSON keys.
 */
using Newtonsoft.Json;

namespace CALBETOR.SingleCellDispense.Core.Models.Requests.Color
{
    public class ColorRange
    {
        public ColorRange(int red, int green, int blue, int start, int end)
        {
            Red = red;
            Green = green;
            Blue = blue;
            Start = start;
            End = end;
        }

        [JsonProperty("red")]
        public int Red { get; set; }

        [JsonProperty("green")]
        public int Green { get; set; }

        [JsonProperty("blue")]
        public int Blue { get; set; }

        [JsonProperty("start")]
        public int Start { get; set; }

        [JsonProperty("end")]
        public int End { get; set; }
    }
}
