/*
 * Starts heating or cooling on the primary stage, using a mode and target temperature fixed at
 * construction. Requirements limit it to HeatingCooling or Modular stages and rule out the
 * Disengaged mode. Execute casts PrimaryStage to TemperatureStage and calls Start with the Stage
 * offset type. Status goes from Executing to Finished, or to Faulted after an exception event if
 * the cast or the call throws.
 */
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Calibration.Temperature;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Temperature;
using log4net;
using System;

namespace BioAssemblyBot.Core.Orchestration.Stage
{
    /// <summary>
    /// Orchestration for controlling the temperature of the stage.
    /// </summary>
    public class StartStageTemperatureControlOrchestration : Components.Orchestration
    {
        private readonly ILog _log = LogManager.GetLogger(typeof(StartStageTemperatureControlOrchestration));
        private readonly IPhysicalProvider _physProvider;
        private readonly TemperatureOperationMode _mode;
        /// <summary>
        /// The temperature is passed through unchanged, and no range is checked on it here.
        /// </summary>
        private readonly float _temperature;

        /// <summary>
        /// Create an instance of the orchestration.
        /// </summary>
        /// <param name="physicalProvider"></param>
        public StartStageTemperatureControlOrchestration(IPhysicalProvider physicalProvider, TemperatureOperationMode mode, float temperature)
        : base(name: "StartTempCtrlOrch", priorityLevel: OrchestratalPriorityLevel.Background )
        {
            _physProvider = physicalProvider;
            _mode = mode;
            _temperature = temperature;
            
            // Orchestration Requirements //
            var _requirements = new System.Collections.Generic.List<OrchestrationValidation>
            {
                new OrchestrationValidation( () => _physProvider != null, "PhysProvider is not initialized"),
                new OrchestrationValidation(() => (_physProvider.PrimaryStage.StageType == StageType.HeatingCooling || _physProvider.PrimaryStage.StageType == StageType.Modular), "StartTemperatureControlOrchestration is only callable with a stage of type 'StageType.HeatingCooling' or 'StageType.Modular' in this release"),
                new OrchestrationValidation( () => _mode != TemperatureOperationMode.Disengaged, "Cannot start a temperature controlled stage with an operation mode of 'TemperatureOperationMode.Disengaged'")
            };
            // The stage-type check reads PrimaryStage each time it is invoked, so it reflects the
            // stage in place at validation rather than at construction.
            Requirements = _requirements.AsReadOnly();
        }

        public override void Execute()
        {
            Status = OrchestratalStatus.Executing;

            // Unlike the media container version, there is no null-conditional here. A null
            // PrimaryStage makes the Start call throw NullReferenceException, and a stage of
            // another class makes the cast throw; both end in the catch.
            try // This next section of code may contain bad data.
            {
                ((TemperatureStage)_physProvider.PrimaryStage).Start(_mode, _temperature, TemperatureOffsetType.Stage);
                // This line is reached only after Start returns without throwing, so the log
                // confirms the call completed.
                _log.Info($"Started stage temeprature control to: {_temperature}");
            }
            catch (Exception ex)
            {
                _log.Error("Exception caught during start temperature control orchestration. See error log for details." + ex);
                FireOnExceptionThrown(new OrchestrationException(this, $"Exception caught during the start control temperature operation: " + ex.Message));
                // Faulted is set after the exception event, matching the other temperature
                // orchestrations.
                Status = OrchestratalStatus.Faulted;
                return;
            }

            Status = OrchestratalStatus.Finished;
        }
    }
}
