/*
 * Flat record summarising one dispense: its identity and well location, plus two parallel sets of
 * result, message and first and last frame. The set prefixed Debug lets a second result be stored
 * beside the first.
 */
using System;

namespace CALBETOR.SingleCellDispense.Core.Models
{
    public class DispenseSummaryEntry
    {
        public Guid? DispenseGuid { get; set; }
        public string DispenseLocation { get; set; }
        public int? DispenseLocationWellColumn { get; set; }
        public int? DispenseLocationWellRow { get; set; }
        public string FileName;

        public DispenseJournal.ResultType DispenseResult;
        public string DispenseResultMessage;
        public int DispenseFirstFrame;
        public int DispenseLastFrame;

        public DispenseJournal.ResultType DebugDispenseResult;
        public string DebugDispenseResultMessage;
        public int DebugDispenseFirstFrame;
        public int DebugDispenseLastFrame;
    }
}
