/*
 * Holds the recorded status-event history for a waste station, taken whole from the caller at
 * construction.
 */
using System.Collections.Generic;
using CALBETOR.SingleCellDispense.Core;
using BioAssemblyBot.Core.SingleCell;
using BioAssemblyBot.Core.SingleCell.StatusEvents;


namespace BioAssemblyBot.Core.SingleCell.ResourceFormatting
{
    public class WasteStation
    {
        public List<WasteStationStatusEvent> History = new List<WasteStationStatusEvent>();

        public WasteStation(List<WasteStationStatusEvent> history)
        {
            // The caller's list reference is kept as is, so null here leaves History null.
            this.History = history;
        }
    }
}
