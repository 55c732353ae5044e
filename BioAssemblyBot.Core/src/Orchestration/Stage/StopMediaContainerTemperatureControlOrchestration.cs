/*
 * Turns off temperature control on the first media container by calling Stop on it as a
 * TemperatureMediaContainer. The only requirements are a non-null provider and a first container
 * of cooling type; no mode or temperature is needed. Status goes from Executing to Finished, or to
 * Faulted after the exception event when the cast or Stop throws.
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
    /// Orchestration for disengaging the media container temperature control driver.
    /// </summary>
    public class StopMediaContainerTemperatureControlOrchestration : Components.Orchestration
    {
        private readonly ILog _log = LogManager.GetLogger(typeof(StopMediaContainerTemperatureControlOrchestration));
        private readonly IPhysicalProvider _physProvider;

        /// <summary>
        /// Create an instance of the orchestration.
        /// </summary>
        /// <param name="physicalProvider"></param>
        public StopMediaContainerTemperatureControlOrchestration(IPhysicalProvider physicalProvider)
        : base(name: "StopMedCntTempCtrlOrch", priorityLevel: OrchestratalPriorityLevel.Background)
        {
            _physProvider = physicalProvider;

            // Orchestration Requirements //
            var _requirements = new System.Collections.Generic.List<OrchestrationValidation>
            {
                new OrchestrationValidation( () => _physProvider != null, "PhysProvider is not initialized"),
                new OrchestrationValidation( () => _physProvider.MediaContainers.FirstOrDefault()?.MediaContainerType == MediaContainerType.Cooling, "StopTemperatureControlOrchestration is only callable with a cooling media container in this release")
            };
            // The cooling check is false when MediaContainers is empty, because the
            // null-conditional yields null and null never equals Cooling.
            Requirements = _requirements.AsReadOnly();
        }

        public override void Execute()
        {
            Status = OrchestratalStatus.Executing;

            // When the list is empty, the cast of null stays null and Stop is skipped. The info
            // line below is still logged and the run still finishes.
            try // This next section of code may contain bad data.
            {
                ((TemperatureMediaContainer)_physProvider.MediaContainers.FirstOrDefault())?.Stop();
                _log.Info("Turned off media container temeprature control.");
            }
            catch (Exception ex)
            {
                _log.Error("Exception caught during stop temperature control orchestration. See error log for details." + ex);
                FireOnExceptionThrown(new OrchestrationException(this, $"Exception caught during the stop control media container temperature operation: " + ex.Message));
                // Faulted is set after the event, and the return stops Finished from replacing it.
                Status = OrchestratalStatus.Faulted;
                return;
            }

            Status = OrchestratalStatus.Finished;
        }
    }
}
