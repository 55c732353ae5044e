/*
 * Reports a dispense step that produced a wrapped event response and ties it to a well plate
 * through the inherited location identifier. The wellPlateIdentifier argument becomes
 * LocationIdentifier in the base class. The Guid, response, dispense location and duration are
 * copied into settable properties.
 */
using System;
using System.Runtime.Serialization;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Orchestration.SingleCell.EventArgs.Base;
using BioAssemblyBot.Core.SingleCell;

namespace BioAssemblyBot.Core.Orchestration.SingleCell.EventArgs
{
    [DataContract]
    public sealed class DispenseEventsToolStatusEventArgs : LocationIdentifierBaseArgs
    {
        public DispenseEventsToolStatusEventArgs(OrchestratalStatus baseState,
                                                 string wellPlateIdentifier,
                                                 WrappedDispenseEventResponse wrappedDispenseEventResponse,
                                                 Guid guid,
                                                 AspirateOrDispenseLocation dispenseLocation,
                                                 TimeSpan dispenseTimeSpan)
        : base(baseState, wellPlateIdentifier)
        {
            WrappedDispenseEventResponse = wrappedDispenseEventResponse;
            Guid = guid;
            DispenseLocation = dispenseLocation;
            TimeSpan = dispenseTimeSpan;
        }

        /// <summary>
        /// All four properties here are data members, so together with the inherited
        /// LocationIdentifier every value survives data-contract serialization; their public
        /// setters let handlers overwrite them.
        /// </summary>
        [DataMember]
        public Guid Guid { get; set; }

        [DataMember]
        public WrappedDispenseEventResponse WrappedDispenseEventResponse { get; set; }

        [DataMember]
        public AspirateOrDispenseLocation DispenseLocation { get; set; }

        [DataMember]
        public TimeSpan TimeSpan { get; set; }
    }    
}
