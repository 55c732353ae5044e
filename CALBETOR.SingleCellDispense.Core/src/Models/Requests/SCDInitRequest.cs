using System;
using Newtonsoft.Json;

namespace CALBETOR.SingleCellDispense.Core.Models.Requests
{
    /// <summary>
    /// Setup request for the tool: event count, clock, impedance limits, tip extension and pressure
    /// overrides.
    /// </summary>
    public class SCDInitRequest
    {
        /// <summary>
        /// Setting this to zero or 1 lets you do a basic EID
        /// </summary>
        [JsonProperty("numEvents")]
        public int NumEvents { get; set; } = 1;

        /// <summary>
        /// Sets the system time to the provided value.
        /// </summary>
        [JsonProperty("clock")]
        public DateTime Clock { get; set; }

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

        /// <summary>
        /// True if you want Impedance Tip Extension
        /// </summary>
        [JsonProperty("hasTipExtension")]
        public bool HasTipExtension { get; set; }

        
        /// <summary>
        /// As in PressureSettingsOverrideRequest, a null value leaves that pressure unchanged.
        /// </summary>
        [JsonProperty("dispensePressureOverride")]
        public float? DispensePressureOverride { get; set; }

        [JsonProperty("holdingPressureOverride")]
        public float? HoldingPressureOverride { get; set; }

        [JsonProperty("aspiratePressureOverride")]
        public float? AspiratePressureOverride { get; set; }
    }
}
