/*
 * Describes one well's present state by its column and row, a state string, and the earliest and
 * latest UTC timestamps that bound it.
 */
using System;
using CALBETOR.SingleCellDispense.Core;
using BioAssemblyBot.Core.SingleCell;
using BioAssemblyBot.Core.SingleCell.StatusEvents;

namespace BioAssemblyBot.Core.SingleCell.ResourceFormatting
{
    public class WellCurrentState
    {
        public int Column;
        public int Row;
        public string WellState;
        public DateTime MinTimeStampUtc;
        public DateTime MaxTimeStampUtc;

        /// <summary>
        /// Stores each argument unchanged, with no range checks on column or row and no check that
        /// the minimum timestamp precedes the maximum.
        /// </summary>
        public WellCurrentState(int column, int row, DateTime minTimeStampUtc, DateTime maxTimeStampUtc, string wellState)
        {
            this.Column = column;
            this.Row = row;
            this.MinTimeStampUtc = minTimeStampUtc;
            this.MaxTimeStampUtc = maxTimeStampUtc;
            this.WellState = wellState;
        }
    }
}
