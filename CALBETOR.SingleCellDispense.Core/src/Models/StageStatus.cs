using Newtonsoft.Json;

namespace CALBETOR.SingleCellDispense.Core.Models
{
    /// <summary>
    /// Stage health reported to clients.
    /// </summary>
    public class StageStatus
    {
        /// <summary>
        /// True if the TTP actuators are detected and available on the bus.
        /// </summary>
        [JsonProperty("ttpVentusFunctional")]
        public bool TTPVentusFunctional { get; set; }
    }
}
