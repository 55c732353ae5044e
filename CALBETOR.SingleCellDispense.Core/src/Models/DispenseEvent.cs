/*
 * JSON model pairing a CellState with the ImpedanceEvent behind it and a dispense timestamp. The
 * parameterless constructor lets Newtonsoft.Json build it during deserialization.
 */
using Newtonsoft.Json;

namespace CALBETOR.SingleCellDispense.Core.Models
{
    public class DispenseEvent
    {
        public DispenseEvent()
        {
        }

        public DispenseEvent(CellState state, ImpedanceEvent anEvent, long cellDispenseTimestamp)
        {
            State = state;
            Event = anEvent;
            CellDispenseTimestamp = cellDispenseTimestamp;
        }

        [JsonProperty("state")]
        public CellState State { get; set; }

        [JsonProperty("event")]
        public ImpedanceEvent Event { get; set; }

        [JsonProperty("cellDispenseTimestamp")]
        public long CellDispenseTimestamp { get; set; }
    }
}
