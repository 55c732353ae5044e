/*
 * Fluent helpers that set the links the orchestrator follows (Rollback, NextSibling, Finally) or
 * add an update handler to a node; each returns the same node so calls chain, except Then.
 */
using System;
using BioAssemblyBot.Core.Orchestration.Interfaces;

namespace BioAssemblyBot.Core.Orchestration.Components
{
    public static class OrchestratorExtensions
    {
        public static IOrchestration WhenRolledBack(this IOrchestration orchestration, IOrchestration failOrchestration)
        {
            orchestration.Rollback = failOrchestration;

            return orchestration;
        }

        /// <summary>
        /// Returns the next node so chains read in order; the Parent is copied to it only when the
        /// current node has one.
        /// </summary>
        public static IOrchestration Then(this IOrchestration orchestration, IOrchestration nextOrchestration)
        {
            orchestration.NextSibling = nextOrchestration;

            if (orchestration.Parent != null)
            {
                nextOrchestration.Parent = orchestration.Parent;
            }

            return nextOrchestration;
        }

        public static IOrchestration HandlesUpdateMessagesWith(this IOrchestration orchestration,
            EventHandler<EventArgs> eventHandler)
        {
            orchestration.OnUpdate += eventHandler;

            return orchestration;
        }

        public static IOrchestration WithFinallyBlock(this IOrchestration orchestration,
            IOrchestration finallyOrchestration)
        {
            orchestration.Finally = finallyOrchestration;

            return orchestration;
        }
    }
}
