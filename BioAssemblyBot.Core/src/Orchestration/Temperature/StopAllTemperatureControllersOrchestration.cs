/*
 * Turns off every temperature controller through the physical provider as one background
 * orchestration step. Execute calls StopAllTemperatureControllers, logs success and ends Finished.
 * If the call throws, the error is logged, an orchestration exception event is raised and the
 * status stays Faulted, skipping the Finished assignment. A single requirement, checked through
 * IsNotNull, refuses a null provider.
 */
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Physical;

using log4net;

using System;
using System.Collections.Generic;
using System.Reflection;

namespace BioAssemblyBot.Core.Orchestration.Temperature
{
    public class StopAllTemperatureControllersOrchestration : Components.Orchestration
    {
        private readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly IPhysicalProvider physicalProvider;

        public StopAllTemperatureControllersOrchestration(
            IPhysicalProvider physicalProvider
        ) : base(
            "Stop All Temperature Controllers Orchestration",
            10,
            false,
            null,
            OrchestratalPriorityLevel.Background,
            false)
        {
            // Held only for the one call in Execute; the requirement below rejects null.
            this.physicalProvider = physicalProvider;

            List<OrchestrationValidation> requirements = new List<OrchestrationValidation>()
            {
                new OrchestrationValidation(IsNotNull, "Cannot stop all temperature controllers with a null physical provider")
            };

            Requirements = requirements.AsReadOnly();
        }

        public override void Execute()
        {
            Status = OrchestratalStatus.Executing;

            try
            {
                physicalProvider.StopAllTemperatureControllers();
                log.Info($"All Temperature Controllers Successfully Stopped");
            }
            catch (Exception e)
            {
                log.Error($"Exception Thrown - {e}");
                FireOnExceptionThrown(new OrchestrationException(this, $"Exception Thrown - {e.Message}"));

                Status = OrchestratalStatus.Faulted;
                // Returning here keeps the Faulted status from being overwritten by Finished
                // below.
                return;
            }

            Status = OrchestratalStatus.Finished;
        }
        /// <summary>
        /// Validation callback registered in the constructor's requirement list.
        /// </summary>
        private bool IsNotNull()
        {
            return physicalProvider != null;
        }
    }
}
