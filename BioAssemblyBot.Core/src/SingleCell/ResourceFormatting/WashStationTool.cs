/*
 * Holds the recorded status-event history for a wash station tool, taken whole from the caller at
 * construction.
 */
using System.Collections.Generic;
using CALBETOR.SingleCellDispense.Core;
using BioAssemblyBot.Core.SingleCell;
using BioAssemblyBot.Core.SingleCell.StatusEvents;

namespace BioAssemblyBot.Core.SingleCell.ResourceFormatting
{
    public class WashStationTool
    {
        public List<WashStationToolStatusEvent> History = new List<WashStationToolStatusEvent>();

        public WashStationTool(List<WashStationToolStatusEvent> history)
        {
            // Keeps the caller's list reference rather than a copy, and replaces the empty default
            // list created by the field initializer.
            this.History = history;
        }
    }
}
