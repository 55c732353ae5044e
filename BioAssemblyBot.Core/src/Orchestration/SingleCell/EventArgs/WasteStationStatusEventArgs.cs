/*
 * Ties a waste station identifier and a dispense Guid to one well, located by the inherited
 * location identifier, column and row. It mirrors the wash-station status event field for field,
 * differing only in the station property's name. Every value is fixed at construction and
 * serialized as a data member.
 */
using System;
using System.Runtime.Serialization;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Orchestration.SingleCell.EventArgs.Base;

namespace BioAssemblyBot.Core.Orchestration.SingleCell.EventArgs
{
    [DataContract]
    public sealed class WasteStationStatusEventArgs : WellIdentifierBaseEventArgs
    {
        public WasteStationStatusEventArgs(OrchestratalStatus baseState,
                                            string locationIdentifier,
                                            int column,
                                            int row,
                                            string wasteStationIdentifier,
                                            Guid dispenseGuid)
            : base(baseState, locationIdentifier, column, row)
        {
            WasteStationIdentifier = wasteStationIdentifier;
            DispenseGuid = dispenseGuid;
        }

        [DataMember]
        public string WasteStationIdentifier { get; private set; }
        [DataMember]
        public Guid DispenseGuid { get; private set; }
    }    
}
