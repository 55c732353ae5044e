using Newtonsoft.Json;

namespace CALBETOR.SingleCellDispense.Core.Models
{
    /// <summary>
    /// Hardware health snapshot sent to clients.
    /// </summary>
    public class ToolStatus
    {
        public ToolStatus() { }
        /// <summary>
        /// The argument order matches the order the properties are declared in.
        /// </summary>
        public ToolStatus(bool ttpVentusFunctional, bool dispenseHeadFunctional, bool impedanceTipSaturated)
        {
            TTPVentusFunctional = ttpVentusFunctional;
            DispenseHeadFunctional = dispenseHeadFunctional;
            ImpedanceTipSaturated = impedanceTipSaturated;
        }

        /// <summary>
        /// True if the TTP actuators are detected and available on the bus.
        /// </summary>
        [JsonProperty("ttpVentusFunctional")]
        public bool TTPVentusFunctional { get; set; }

        /// <summary>
        /// True if the extension head is functional - value will be true if the control board PCA9548 I2C extender
        /// is detected on the bus.
        /// </summary>
        [JsonProperty("dispenseHeadFunctional")]
        public bool DispenseHeadFunctional { get; set; }

        /// <summary>
        /// True if the impedance tip is saturated.
        /// </summary>
        [JsonProperty("impedanceTipSaturated")]
        public bool ImpedanceTipSaturated { get; set; }
    }
}
