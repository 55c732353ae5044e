using BioAssemblyBot.Core.Orchestration.Interfaces;
using System;
using System.Runtime.Serialization;

namespace BioAssemblyBot.Core.Orchestration.Components
{
    [DataContract]
    [KnownType(typeof(OrchestrationException))]
    public sealed class OrchestrationException : Exception
    {
        /// <summary>
        /// Holds the step that raised the error so handlers can tell which step failed.
        /// </summary>
        public OrchestrationException(IOrchestration sourceOrchestration, String msg) : base(msg)
        {
            SourceOrchestration = sourceOrchestration;
        }

        public IOrchestration SourceOrchestration { get; private set; }
    }
}
