using System;
using Newtonsoft.Json;

namespace CALBETOR.SingleCellDispense.Core.Models.Requests
{
    /// <summary>
    /// Starts video processing for one dispense, with the same tracking fields as
    /// DispenseEventRequest.
    /// </summary>
    public class StartProcessingVideoRequest
    {
        public StartProcessingVideoRequest() { }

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
        [JsonProperty("dispenseSuccessOverriddenToFailure")]
        public bool? DispenseSuccessOverriddenToFailure { get; set; }
    }
}
