using BioAssemblyBot.Core.Orchestration.Components;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ServiceModel;
using static BioAssemblyBot.Core.Orchestration.Components.Orchestration;

namespace BioAssemblyBot.Core.Orchestration.Interfaces
{
    /// <summary>
    /// Contract for one step in a tree of work steps, linked to siblings, a parent, a first child,
    /// a rollback step and a finally step.
    /// </summary>
    [ServiceContract]
    public interface IOrchestration
    {
        /// <summary>
        /// Unique identifier for this specific orchestration instance.
        /// </summary>
        Guid ID { get; }

        /// <summary>
        /// An optional id that can be used by a group of orchestrations to share a common id.
        /// Valid only after execution.
        /// </summary>
        Guid IterationID { get; set; }

        /// <summary>
        /// Raised to report progress; its arguments carry no data of their own.
        /// </summary>
        event EventHandler<EventArgs> OnUpdate;

        /// <summary>
        /// Raised with the exception itself as the event argument.
        /// </summary>
        event EventHandler<OrchestrationException> OnExceptionThrown;

        /// <summary>
        /// Current status of the orchestration
        /// </summary>
        OrchestratalStatus Status { get; set; }

        /// <summary>
        /// World state conditions which need to be met for this orchestration to be performed
        /// </summary>
        ReadOnlyCollection<OrchestrationValidation> Requirements { get; }

        /// <summary>
        /// Enabled if allowed to retry the last operation when the resume command is called
        /// (true default, false special circumstances where you need the event handler to do additional tasks like user actions)
        /// </summary>
        bool RetryOnResumeEnabled { get; }

        /// <summary>
        /// Runs the orchestration and any steps underneath to completion and then returns.
        /// </summary>
        void Execute();

        /// <summary>
        /// The orchestration which recovers what was performed inside this orchestration, if needed.
        /// </summary>
        IOrchestration Rollback { get; set; }

        /// <summary>
        /// The orchestration which will always run after the current orchestration, independent of failure
        /// </summary>
        IOrchestration Finally { get; set; }

        /// <summary>
        /// Next step in the sequence if there is one
        /// </summary>
        IOrchestration NextSibling { get; set; }

        /// <summary>
        /// Previous step in the sequence if there is one
        /// </summary>
        IOrchestration PreviousSibling { get; set; }

        /// <summary>
        /// The first child step of this step if there is one.
        /// </summary>
        IOrchestration Child { get; }

        /// <summary>
        /// A parent step of this step if there is one.
        /// </summary>
        IOrchestration Parent { get; set; }

        /// <summary>
        /// Read-only: fixed by the implementing step, not by the runner.
        /// </summary>
        OrchestratalPriorityLevel PriorityLevel { get; }

        /// <summary>
        /// Whether a fault pauses this step rather than ending the run.
        /// </summary>
        bool IsPausableOnFault { get; }

        /// <summary>
        /// Marks steps that act as conditions within a sequence.
        /// </summary>
        bool IsConditionalOperator { get; }

        /// <summary>
        /// User friendly name
        /// </summary>
        string Name { get; set; }

        /// <summary>
        /// Timed out orchestration in the queue will not call execute.
        /// </summary>
        int Timeout { get; }

        /// <summary>
        /// Set once Timeout has elapsed, which stops the step from running.
        /// </summary>
        bool Timedout { get; }

        /// <summary>
        /// Decisions offered to the operator when this step asks for a response.
        /// </summary>
        OrchestrationDecision[] ValidUserResponses { get; }

        /// <summary>
        /// Returns false when the step cannot run, with a reason for each failed check in
        /// failReasons.
        /// </summary>
        bool Validate(out List<string> failReasons);

        /// <summary>
        /// Will restart on failure leveraging RetryOnResume functionality
        /// </summary>
        bool AutoRetryOnFault { get; }

        /// <summary>
        /// Settable, unlike PriorityLevel, so a builder can retag a step after construction.
        /// </summary>
        OrchestrationType Type { get; set; }

        bool InceptionChecksEnabled { get; set; }

        /// <summary>
        /// Walks the sibling chain toward PreviousSibling for the nearest step of type T.
        /// </summary>
        T GetPreviousOrchestration<T>();

        /// <summary>
        /// Walks the sibling chain toward NextSibling for the nearest step of type T.
        /// </summary>
        T GetNextOrchestration<T>();

        /// <summary>
        /// Appends a step beneath this one; Child exposes only the first of them.
        /// </summary>
        void Add(IOrchestration orchestration);
    }
}
