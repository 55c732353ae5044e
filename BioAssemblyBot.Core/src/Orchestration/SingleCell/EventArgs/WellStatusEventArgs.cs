/*
 * Reports the dispense state of one well, located by the inherited location identifier, column and
 * row. It also carries the number of successful events wanted for that well and a dispense Guid.
 * Every value is fixed at construction with no range check, so a zero or negative target count
 * passes through unchanged, and all are serialized as data members.
 */
using System;
using System.Runtime.Serialization;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Orchestration.SingleCell.EventArgs.Base;
using BioAssemblyBot.Core.SingleCell.Enums;

namespace BioAssemblyBot.Core.Orchestration.SingleCell.EventArgs
{
    [DataContract]
    public sealed class WellStatusEventArgs : WellIdentifierBaseEventArgs
    {
        public WellStatusEventArgs(OrchestratalStatus baseState,
            string locationIdentifier,
            int column,
            int row,
            SingleCellDispenseState wellState,
            int numberOfSuccessfulEventsDesired,
            Guid dispenseGuid)
            : base(baseState, locationIdentifier, column, row)
        {
            WellState = wellState;
            NumberOfSuccessfulEventsDesired = numberOfSuccessfulEventsDesired;
            DispenseGuid = dispenseGuid;
        }

        [DataMember]
        public SingleCellDispenseState WellState { get; private set; }
        [DataMember]
        public int NumberOfSuccessfulEventsDesired { get; private set; }
        [DataMember]
        public Guid DispenseGuid { get; private set; }
    }
}
