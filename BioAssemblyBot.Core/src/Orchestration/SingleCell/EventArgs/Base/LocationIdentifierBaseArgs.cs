/*
 * Abstract base that adds one location identifier string to the orchestration status every derived
 * event carries; the identifier is set once through the constructor and serialized as a data
 * member.
 */
using System.Runtime.Serialization;
using BioAssemblyBot.Core.Orchestration.Components;

namespace BioAssemblyBot.Core.Orchestration.SingleCell.EventArgs.Base
{
    [DataContract]
    public abstract class LocationIdentifierBaseArgs : OrchestrationEventArgs
    {
        public LocationIdentifierBaseArgs(OrchestratalStatus baseState,
            string locationIdentifier)
            : base(baseState)
        {
            LocationIdentifier = locationIdentifier;
        }

        [DataMember]
        public string LocationIdentifier { get; private set; }
    }
}
