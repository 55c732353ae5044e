/*
 * Rectangle given as x, y, width and height and serialized as JSON. DispenseJournal uses it for
 * the tracked tip and tip-extension regions. The constructor takes the position first, then the
 * size.
 */
using Newtonsoft.Json;

namespace CALBETOR.SingleCellDispense.Core.Models
{
    // Region of interest
    public class ROI
    {
        public ROI() {}
        public ROI(int x, int y, int width, int height)
        {
            Width = width;
            Height = height;
            X = x;
            Y = y;
        }

        [JsonProperty("x")]
        public int X { get; set; }

        [JsonProperty("y")]
        public int Y { get; set; }

        [JsonProperty("width")]
        public int Width { get; set; }

        [JsonProperty("height")]
        public int Height { get; set; }
    }
}
