/*
 * Describes a well plate by identifier, grid size and barcode, and carries two lists: the per-well
 * event history and the per-well current states.
 */
using System.Collections.Generic;
using CALBETOR.SingleCellDispense.Core;
using BioAssemblyBot.Core.SingleCell;
using BioAssemblyBot.Core.SingleCell.StatusEvents;

namespace BioAssemblyBot.Core.SingleCell.ResourceFormatting
{
    public class WellPlate
    {
        public string Identifier;
        public int NumColumns;
        public int NumRows;
        public string Barcode;
        /// <summary>
        /// History and Current start empty and are not set by the constructor, so callers fill them
        /// after construction.
        /// </summary>
        public List<WellStatusEventHistory> History = new List<WellStatusEventHistory>();
        public List<WellCurrentState> Current = new List<WellCurrentState>();

        public WellPlate(string identifier, int numColumns, int numRows, string barcode)
        {
            Identifier = identifier;
            // The column and row counts are only stored; nothing here sizes the lists or checks
            // wells against them.
            NumColumns = numColumns;
            NumRows = numRows;
            Barcode = barcode;
        }
    }
}
