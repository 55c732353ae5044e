using System;
using Newtonsoft.Json;

namespace CALBETOR.SingleCellDispense.Core.Models.Requests
{
    /// <summary>
    /// Asks for a dispense and carries the tracking details that end up in the dispense journal.
    /// </summary>
    public class DispenseEventRequest
    {
        [JsonProperty("timeout")]
        public double Timeout { get; set; }

        /// <summary>
        /// Null means no override is given, as opposed to 0.
        /// </summary>
        [JsonProperty("pressureOverride")]
        public float? PressureOverride { get; set; }

        /// <summary>
        /// Dispense tracking controller - the unique identifier for this dispense operation.
        /// </summary>
        [JsonProperty("dispenseGuid")]
        public Guid? DispenseGuid { get; set; }

        /// <summary>
        /// Dispense tracking controller  - where this droplet was dispensed to, e.g. air, oil, well.
        /// </summary>
        [JsonProperty("dispenseLocation")]
        public string DispenseLocation { get; set; }

        /// <summary>
        /// If the dispense location is a well, this is the well column index, not well column name!
        /// </summary>
        [JsonProperty("dispenseLocationWellColumn")]
        public int? DispenseLocationWellColumn { get; set; }

        /// <summary>
        /// If the dispense location is a well, this is the well row index, not well row name!
        /// </summary>
        [JsonProperty("dispenseLocationWellRow")]
        public int? DispenseLocationWellRow { get; set; }

        /// <summary>
        /// If the dispense location is a well, this is the well name.
        /// </summary>
        [JsonProperty("dispenseLocationWellName")]
        public string DispenseLocationWellName { get; set; }


        /// <summary>
        /// Override the dispense result (use for scenarios such as waste collection where the camera isn't tracking a waste jar, but where a dispense was aborted)
        /// </summary>
        [JsonProperty("dispenseSuccessOverridenToFailure")]
        public bool? DispenseSuccessOverriddenToFailure { get; set; }
    }
}
