using Newtonsoft.Json;
using System.Collections.Generic;

namespace CALBETOR.SingleCellDispense.Core.Models.Responses
{
    /// <summary>
    /// Reply to a dispense call. If the JSON omits "events", the list stays empty rather than null.
    /// </summary>
    public class DispenseResponse
    {
        /// <summary>
        /// The stats captured for events matching matching any detected
        /// pulses within the volume of material that went through the sensing region
        /// and the object detection aperture
        /// </summary>
        [JsonProperty("events")]
        public List<ImpedanceEvent> Events { get; set; } = new List<ImpedanceEvent>();
    }
}
