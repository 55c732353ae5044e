/*
 * Wraps one calibrate response in an event alongside the orchestration status. The response is
 * stored as given, with no null check, and is the only member this class adds to the serialized
 * contract.
 */
using System;
using System.Runtime.Serialization;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.SingleCell;

namespace BioAssemblyBot.Core.Orchestration.SingleCell.EventArgs
{
    [DataContract]
    public sealed class DispenseCalibrateStatusEventArgs : OrchestrationEventArgs
    {
        public DispenseCalibrateStatusEventArgs(OrchestratalStatus baseState,
                                                WrappedDispenseCalibrateEventResponse calibrateResponse)
            : base(baseState)
        {
            CalibrateResponse = calibrateResponse;
        }

        [DataMember]
        public WrappedDispenseCalibrateEventResponse CalibrateResponse { get; set; }
    }    
}
