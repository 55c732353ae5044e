/*
 * Starts temperature control on the first media container, using a mode and target temperature
 * fixed at construction. The constructor stores these inputs and registers requirements for the
 * base orchestration to check. Execute casts the first entry of MediaContainers to
 * TemperatureMediaContainer and calls Start. Status goes from Executing to Finished, or to Faulted
 * after an exception event fires if anything throws.
 */
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Temperature;
using log4net;
using System;
using System.Linq;

namespace BioAssemblyBot.Core.Orchestration.Stage
{
    /// <summary>
    /// Orchestration for controlling the temperature of the media container.
    /// </summary>
    public class StartMediaContainerTemperatureControlOrchestration : Components.Orchestration
    {
        private readonly ILog _log = LogManager.GetLogger(typeof(StartStageTemperatureControlOrchestration));
        private readonly IPhysicalProvider _physProvider;
        /// <summary>
        /// Mode and temperature are kept exactly as given and passed to Start unchanged. No range
        /// is checked on the temperature here; the only check on the mode is that it is not
        /// Disengaged.
        /// </summary>
        private readonly TemperatureOperationMode _mode;
        private readonly float _temperature;

        /// <summary>
        /// Create an instance of the orchestration.
        /// </summary>
        /// <param name="physicalProvider"></param>
        public StartMediaContainerTemperatureControlOrchestration(IPhysicalProvider physicalProvider, TemperatureOperationMode mode, float temperature)
        : base(name: "StartMedCntTempCtrlOrch", priorityLevel: OrchestratalPriorityLevel.Background)
        {
            _physProvider = physicalProvider;
            _mode = mode;
            _temperature = temperature;

            // Orchestration Requirements //
            var _requirements = new System.Collections.Generic.List<OrchestrationValidation>
            {
                new OrchestrationValidation(() => _physProvider != null, "PhysProvider is not initialized"),
                new OrchestrationValidation(() => _physProvider.MediaContainers.FirstOrDefault()?.MediaContainerType == MediaContainerType.Cooling, "StartTemperatureControlOrchestration is only callable with a cooling media container in this release"),
                new OrchestrationValidation(() => _mode != TemperatureOperationMode.Disengaged, "Cannot start a temperature controlled stage with an operation mode of 'TemperatureOperationMode.Disengaged'")
            };
            // The requirement lambdas read the fields when they are invoked, not at construction,
            // so the container check sees whatever MediaContainers holds at validation time.
            Requirements = _requirements.AsReadOnly();
        }

        public override void Execute()
        {
            Status = OrchestratalStatus.Executing;

            // If the first container is not a TemperatureMediaContainer, the explicit cast throws
            // InvalidCastException, which lands in the catch below and faults the orchestration.
            try // This next section of code may contain bad data.
            {
                ((TemperatureMediaContainer)_physProvider.MediaContainers.FirstOrDefault())?.Start(_mode, _temperature);
                // Logged even when the null-conditional skipped Start, so this line does not prove
                // control started.
                _log.Info($"Started media container temeprature control to: {_temperature}");
            }
            catch (Exception ex)
            {
                _log.Error("Exception caught during start temperature control orchestration. See error log for details." + ex);
                FireOnExceptionThrown(new OrchestrationException(this, $"Exception caught during the start control temperature operation: " + ex.Message));
                // Faulted is set only after the exception event has fired, and the return keeps
                // Finished from overwriting it.
                Status = OrchestratalStatus.Faulted;
                return;
            }

            Status = OrchestratalStatus.Finished;
        }
    }
}
