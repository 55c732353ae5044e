/*
 * One histogram bucket with inclusive bounds. ImpedanceRangeDiscoveryResults creates bins through
 * the two-bound constructor, so Count starts at 0. It then increments Count once for each value
 * between LowerValue and UpperValue.
 */
using Newtonsoft.Json;

namespace CALBETOR.SingleCellDispense.Core.Models
{
    public class ImpedanceRangeBin
    {
        public ImpedanceRangeBin() { }
        public ImpedanceRangeBin(int lowerValue, int upperValue, int count)
        {
            LowerValue = lowerValue;
            UpperValue = upperValue;
            Count = count;
        }

        public ImpedanceRangeBin(int lowerValue, int upperValue)
        {
            LowerValue = lowerValue;
            UpperValue = upperValue;
            Count = 0;
        }

        [JsonProperty("upperValue")]
        public int UpperValue { get; set; }

        [JsonProperty("lowerValue")]
        public int LowerValue { get; set; }

        [JsonProperty("count")]
        public int Count { get; set; }
    }
}
