/*
 * Declares an orchestrator that runs, resumes and ends an IOrchestration, each in a blocking form
 * and a Task form that yields an IOrchestration, and reports completion and lists of validation
 * failures through two events.
 */
using BioAssemblyBot.Core.Orchestration.Components;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BioAssemblyBot.Core.Orchestration.Interfaces
{
    public interface IOrchestrator
    {
        event EventHandler<OrchestrationEventArgs> OnCompleted;

        event EventHandler<List<OrchestrationException>> OnValidationFailureUpdates;

        string Name { get; }

        Task<IOrchestration> ExecuteAsync(IOrchestration orchestration);

        void Execute(IOrchestration orchestration);

        Task<IOrchestration> ResumeAsync();

        void Resume();

        Task<IOrchestration> EndAsync();

        void End();

        /// <summary>
        /// Used to lock the current thread until a blocking operation has been completed.
        /// </summary>
        bool IsExecutingOrchestration { get; }
    }
}
