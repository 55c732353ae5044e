/*
 * Turns off temperature control on the primary stage by casting it to TemperatureStage and calling
 * Stop. Requirements allow only HeatingCooling or Modular stages with a non-null provider; no
 * target temperature or mode is involved. Status moves from Executing to Finished, or to Faulted
 * after the exception event fires when the cast or Stop throws.
 */
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Temperature;
using log4net;
using System;

namespace BioAssemblyBot.Core.Orchestration.Stage
{
    /// <summary>
    /// Orchestration for disengaging the stage temperature control driver.
    /// </summary>
    public class StopStageTemperatureControlOrchestration : Components.Orchestration
    {
        private readonly ILog _log = LogManager.GetLogger(typeof(StopStageTemperatureControlOrchestration));
        private readonly IPhysicalProvider _physProvider;

        /// <summary>
        /// Create an instance of the orchestration.
        /// </summary>
        /// <param name="physicalProvider"></param>
        public StopStageTemperatureControlOrchestration(IPhysicalProvider physicalProvider)
        : base(name: "StopTempCtrlOrch", priorityLevel: OrchestratalPriorityLevel.Background)
        {
            _physProvider = physicalProvider;

            // Orchestration Requirements //
            var _requirements = new System.Collections.Generic.List<OrchestrationValidation>
            {
                new OrchestrationValidation( () => _physProvider != null, "PhysProvider is not initialized"),
                new OrchestrationValidation(() => (_physProvider.PrimaryStage.StageType == StageType.HeatingCooling || _physProvider.PrimaryStage.StageType == StageType.Modular), "StartTemperatureControlOrchestration is only callable with a stage of type 'StageType.HeatingCooling' or 'StageType.Modular' in this release")
            };
            // The lambdas read PrimaryStage when invoked, so a stage swapped after construction is
            // checked as it stands at validation time.
            Requirements = _requirements.AsReadOnly();
        }

        public override void Execute()
        {
            Status = OrchestratalStatus.Executing;

            // There is no null-conditional here. A null PrimaryStage throws NullReferenceException
            // on Stop, and a stage of another class fails the cast; both are caught below.
            try // This next section of code may contain bad data.
            {
                ((TemperatureStage)_physProvider.PrimaryStage).Stop();
                _log.Info("Turned off stage temeprature control.");
            }
            catch (Exception ex)
            {
                _log.Error("Exception caught during stop temperature control orchestration. See error log for details." + ex);
                FireOnExceptionThrown(new OrchestrationException(this, $"Exception caught during the stop control temperature operation: " + ex.Message));
                Status = OrchestratalStatus.Faulted;
                // The return keeps the Finished assignment from overwriting Faulted.
                return;
            }

            Status = OrchestratalStatus.Finished;
        }
    }
}
