using Newtonsoft.Json;

namespace CALBETOR.SingleCellDispense.Core.Models.Requests
{
    /// <summary>
    /// Impedance limits sent when the inference service is set up.
    /// </summary>
    public class InferenceServiceInitRequest
    {
        /// <summary>
        /// Setting this to zero or 1 lets you do a basic EID
        /// </summary>
        [JsonProperty("numEvents")]
        public int NumEvents { get; set; } = 1;

        /// <summary>
        /// What impedance value is considered a real cell
        /// </summary>
        [JsonProperty("lowImpedance")]
        public int LowImpedance { get; set; }

        /// <summary>
        /// This means that this value will equal cell + air (collect dummy video:
        /// cell dispensed, followed by buffer)
        /// </summary>
        [JsonProperty("highImpedance")]
        public int HighImpedance { get; set; }
    }
}
