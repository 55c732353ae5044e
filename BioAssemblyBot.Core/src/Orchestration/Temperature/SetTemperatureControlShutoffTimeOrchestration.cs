/*
 * Stores a temperature control shutoff time on the physical provider as a background orchestration
 * step. Execute assigns the nullable time to TemperatureControlShutoffTime, logs it and ends
 * Finished. Any exception from the assignment is logged, raised as an orchestration exception
 * event and leaves the status Faulted. The only requirement checked before running is that the
 * provider is not null.
 */
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Physical;

using log4net;

using System;
using System.Collections.Generic;
using System.Reflection;

namespace BioAssemblyBot.Core.Orchestration.Temperature
{
    public class SetTemperatureControlShutoffTimeOrchestration : Components.Orchestration
    {
        private readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly IPhysicalProvider physicalProvider;
        /// <summary>
        /// May be null; it is passed through unchanged, so a null value is written to the provider
        /// as well.
        /// </summary>
        private readonly DateTime? shutoffTime;

        public SetTemperatureControlShutoffTimeOrchestration(
            IPhysicalProvider physicalProvider,
            DateTime? shutoffTime
        ) : base(
            "Set Temperature Control Shutoff Time Orchestration",
            10,
            false,
            null,
            OrchestratalPriorityLevel.Background,
            false)
        {
            this.physicalProvider = physicalProvider;
            this.shutoffTime = shutoffTime;

            List<OrchestrationValidation> requirements = new List<OrchestrationValidation>()
            {
                new OrchestrationValidation(IsNotNull, "Cannot set temperature control shutoff time with a null physical provider")
            };

            Requirements = requirements.AsReadOnly();
        }

        public override void Execute()
        {
            Status = OrchestratalStatus.Executing;

            try
            {
                physicalProvider.TemperatureControlShutoffTime = shutoffTime;
                // A null time interpolates as an empty string, so the log line then ends after the
                // colon.
                log.Info($"Temperature Control Shutoff Time Set: {shutoffTime}");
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
