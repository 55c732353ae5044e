/*
 * Records one well's dispense state change as an immutable snapshot: every field is readonly and
 * every property only has a getter. The timestamp is taken when the object is built, not passed
 * in, so it marks creation time rather than when the event happened.
 */
using System;
using CALBETOR.SingleCellDispense.Core;
using BioAssemblyBot.Core.SingleCell;
using BioAssemblyBot.Core.SingleCell.StatusEvents;
using SingleCellDispenseState = BioAssemblyBot.Core.SingleCell.Enums.SingleCellDispenseState;

namespace BioAssemblyBot.Core.SingleCell.ResourceFormatting
{
    public sealed class WellStatusEventHistory
    {
        /// <summary>
        /// Set once in the constructor from the system clock in UTC.
        /// </summary>
        readonly DateTime _timeStampUtc;
        readonly SingleCellDispenseState _wellState;
        readonly Guid _dispenseGuid;
        readonly int _column;
        readonly int _row;
        /// <summary>
        /// Only stored and exposed through NumberOfEventsDesired; nothing in this class reads it.
        /// </summary>
        readonly int _numberOfEventsDesired;

        public WellStatusEventHistory(SingleCellDispenseState wellState,  int column, int row, Guid dispenseGuid, int numberOfEventsDesired)
        {
            _wellState = wellState;
            // Reads the clock here, so two events built in the same tick can share a timestamp.
            _timeStampUtc = DateTime.UtcNow;
            _column = column;
            _row = row;
            _dispenseGuid = dispenseGuid;    
            _numberOfEventsDesired = numberOfEventsDesired;
        }

        /// <summary>
        /// Returns the UTC creation time captured by the constructor; it cannot be changed
        /// afterwards.
        /// </summary>
        public System.DateTime TimeStampUtc
        {
            get
            {
                return _timeStampUtc;
            }
        }

        public SingleCellDispenseState WellState
        {
            get
            {
                return _wellState;
            }
        }

        public Guid DispenseGuid
        {
            get
            {
                return _dispenseGuid;
            }
        }

        public int Column
        {
            get
            {
                return _column;
            }
        }

        public int Row
        {
            get
            {
                return _row;
            }
        }

        public int NumberOfEventsDesired
        {
            get
            {
                return _numberOfEventsDesired;
            }
        }
    }
}
