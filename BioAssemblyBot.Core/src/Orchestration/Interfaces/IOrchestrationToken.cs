using BioAssemblyBot.Core.Orchestration.Components;
using System;
using System.Collections.Generic;

namespace BioAssemblyBot.Core.Orchestration.Interfaces
{

    /// <summary>
    /// Identification of a orchestration which has been started at a certain time.
    /// </summary>
    public interface IOrchestrationToken
    {
        /// <summary>
        /// Identity of this run, separate from the ID of the orchestration it ran.
        /// </summary>
        Guid ID { get; }

        /// <summary>
        /// The step tree this token records a run of.
        /// </summary>
        IOrchestration Orchestration { get; }

        /// <summary>
        /// Read-only, fixed when the run starts; FinishTime is set later.
        /// </summary>
        DateTime StartTime { get; }

        DateTime FinishTime { get; set; }

        /// <summary>
        /// Settable so the final status can be written when the run ends.
        /// </summary>
        OrchestratalStatus Result { get; set; }

        List<OrchestrationException> FailureReasons { get; set; }

        /// <summary>
        /// All of FailureReasons combined into one string for display or logging.
        /// </summary>
        string FailureReasonsString { get; }

        /// <summary>
        /// Fires only when InvokeTokenComplete is called.
        /// </summary>
        event EventHandler OnTokenComplete;

        void InvokeTokenComplete();
    }
}
