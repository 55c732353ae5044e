/*
 * Holds the recorded status-event history for a wash station, taken whole from the caller at
 * construction.
 */
using System.Collections.Generic;
using CALBETOR.SingleCellDispense.Core;
using BioAssemblyBot.Core.SingleCell;
using BioAssemblyBot.Core.SingleCell.StatusEvents;

namespace BioAssemblyBot.Core.SingleCell.ResourceFormatting
{
    public class WashStation
    {
        public List<WashStationStatusEvent> History = new List<WashStationStatusEvent>();

        public WashStation(List<WashStationStatusEvent> history)
        {
            // Stores the caller's list reference itself, so later changes to that list show here,
            // and null leaves History null.
            this.History = history;
        }
    }
}
