/*
 * Outcome of a dispense event: an overall verdict, three flags that break the outcome down,
 * whether material extruded, the cell dispenses found and links to detection images.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace CALBETOR.SingleCellDispense.Core.Models.Responses
{
    public class DispenseEventResponse
    {
        public DispenseEventResponse() { }
        /// <summary>
        /// Sets only the verdict, the extrusion flag and the two lists.
        /// DispensesMatchedExpectedNumber, DispensesMatchedExpectedImpedance and
        /// DispenseFailureIsTimeout stay false until they are set separately.
        /// </summary>
        public DispenseEventResponse(bool dispenseIsGood, bool materialExtruded, List<DispenseEvent> latestCellDispenses, List<SingleCellDetectionImageResource> images)
        {
            DispenseIsGood = dispenseIsGood;
            LatestCellDispenses = latestCellDispenses;
            MaterialExtruded = materialExtruded;
            Images = images;
        }

        [JsonProperty("dispenseIsGood")]
        public bool DispenseIsGood { get; set; }

        [JsonProperty("dispensesMatchedExpectedNumber")]
        public bool DispensesMatchedExpectedNumber { get; set; }

        [JsonProperty("dispensesMatchedExpectedImpedance")]
        public bool DispensesMatchedExpectedImpedance { get; set; }

        [JsonProperty("dispenseFailureIsTimeout")]
        public bool DispenseFailureIsTimeout { get; set; }

        [JsonProperty("materialExtruded")]
        public bool MaterialExtruded { get; set; }

        /// <summary>
        /// Passing null to the constructor replaces these empty default lists with null, which then
        /// serializes as null.
        /// </summary>
        [JsonProperty("latestCellDispenses")]
        public List<DispenseEvent> LatestCellDispenses { get; set; } = new List<DispenseEvent>();

        [JsonProperty("images")]
        public List<SingleCellDetectionImageResource> Images { get; set; } = new List<SingleCellDetectionImageResource>();
    }
}
