/*
 * Ties a wash station identifier and a dispense Guid to one well, located by the inherited
 * location identifier, column and row. Every value is set once in the constructor and serialized
 * as a data member.
 */
using System;
using System.Runtime.Serialization;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Orchestration.SingleCell.EventArgs.Base;

namespace BioAssemblyBot.Core.Orchestration.SingleCell.EventArgs
{
    [DataContract]
    public sealed class WashStationStatusEventArgs : WellIdentifierBaseEventArgs
    {
        public WashStationStatusEventArgs(OrchestratalStatus baseState,
            string locationIdentifier,
            int column,
            int row,
            string washStationIdentifier,
            Guid dispenseGuid)
            : base(baseState, locationIdentifier, column, row)
        {
            WashStationIdentifier = washStationIdentifier;
            DispenseGuid = dispenseGuid;
        }

        [DataMember]
        public string WashStationIdentifier { get; private set; }
        [DataMember]
        public Guid DispenseGuid { get; private set; }
    }    
}
