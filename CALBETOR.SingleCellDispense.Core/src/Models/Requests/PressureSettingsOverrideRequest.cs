/*
 * Request with three optional pressure overrides, for dispense, holding and aspirate. Each is
 * nullable, so an omitted key stays null rather than 0.
 */
using Newtonsoft.Json;

namespace CALBETOR.SingleCellDispense.Core.Models.Requests
{
    public class PressureSettingsOverrideRequest
    {
        [JsonProperty("dispensePressureOverride")]
        public float? DispensePressureOverride { get; set; }

        [JsonProperty("holdingPressureOverride")]
        public float? HoldingPressureOverride { get; set; }

        [JsonProperty("aspiratePressureOverride")]
        public float? AspiratePressureOverride { get; set; }
    }
}
