/*
 * Wraps a gantry controller's blocking wait as one orchestration step: Execute marks Executing,
 * waits on the stored gantry identifier, then ends Finished, or on any exception logs it, raises
 * the exception event and ends Faulted.
 */
using System;
using System.Runtime.Serialization;
using BioAssemblyBot.Core.GantryController;
using BioAssemblyBot.Core.Orchestration.Components;
using log4net;

namespace BioAssemblyBot.Core.Orchestration.HepaFan
{
    /// <summary>
    /// Blocks until the named gantry reports it has stopped moving.
    /// </summary>
    [DataContract]
    [KnownType(typeof(WaitForGantryToStopMovingOrchestration))]
    public sealed class WaitForGantryToStopMovingOrchestration : Components.Orchestration
    {
        private readonly ILog _log;
        private readonly IGantryController _gantryController;
        private readonly string _gantryIdentifier;

        /// <summary>
        /// Arguments are not checked, so a null controller only surfaces inside Execute as a
        /// Faulted run.
        /// </summary>
        public WaitForGantryToStopMovingOrchestration(IGantryController gantryController, string gantryIdentifier)
            : base(nameof(WaitForGantryToStopMovingOrchestration))
        {
            _log = LogManager.GetLogger(typeof(WaitForGantryToStopMovingOrchestration));
            _gantryController = gantryController;
            _gantryIdentifier = gantryIdentifier;
        }

        public override void Execute()
        {
            Status = OrchestratalStatus.Executing; 
            try
            {
                // Blocks the calling thread until the controller returns, with no timeout applied
                // here.
                _gantryController.WaitForGantryToStopMoving(_gantryIdentifier);
            }
            catch (Exception ex)
            {
                _log.Error($"Wait For Gantry to Stop Moving Failed: {ex}"); 
                // Trigger the On Exception Thrown event
                FireOnExceptionThrown(new OrchestrationException(this, $"Wait For Gantry to Stop Moving Failed: {ex.Message}"));

                // Handlers of the exception event still see Executing, since the status changes
                // only afterwards.
                Status = OrchestratalStatus.Faulted;
                return;
            }
            Status = OrchestratalStatus.Finished;
        }
    }
}
