using System.Collections.Generic;
using Newtonsoft.Json;

namespace CALBETOR.SingleCellDispense.Core.Models.Requests
{
    /// <summary>
    /// Request to indicate single cell droplets are detected.
    /// </summary>
    public class CellDispensedDetectedRequest
    {
        /// <summary>
        /// List of cells that detected.
        /// </summary>
        [JsonProperty("dispensedCells")]
        public List<DispenseEvent> DispensedCells { get; set; }
    }
}
