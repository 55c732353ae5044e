/*
 * Runs orchestrations from tokens, with process, end and resume each in sync and async forms,
 * while Pause is sync only. Queries report executing and pending work per
 * OrchestratalPriorityLevel, and OnConductorFinishedOrchestration hands the token back to
 * subscribers.
 */
using System;
using BioAssemblyBot.Core.Orchestration.Components;
using System.Threading.Tasks;

namespace BioAssemblyBot.Core.Orchestration.Interfaces
{
    public interface IConductor
    {
        event EventHandler<IOrchestrationToken> OnConductorFinishedOrchestration;


        Task<IOrchestration> ProcessAsync(IOrchestrationToken token);

        void Process(IOrchestrationToken token);

        void Pause();

        Task EndAsync();

        void End();

        Task ResumeAsync();

        void Resume();

        bool IsExecutingAnyOrchestration();

        bool IsExecutingOrchestration(OrchestratalPriorityLevel processLevel);

        bool AreOrchestrationsPending(OrchestratalPriorityLevel processLevel);
    }
}
