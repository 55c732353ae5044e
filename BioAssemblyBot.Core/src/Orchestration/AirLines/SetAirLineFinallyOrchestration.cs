/*
 * Stops every dispenser air line in one blocking call and reports Finished on success. Wait()
 * wraps any failure of the asynchronous stop in an AggregateException, which the catch turns into
 * a Faulted status, a log entry and an OrchestrationException event.
 */
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Physical.Dispenser;
using log4net;
using System;

namespace BioAssemblyBot.Core.Orchestration.AirLines
{
    public sealed class SetAirLineFinallyOrchestration : Orchestration.Components.Orchestration
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(SetAirLineFinallyOrchestration));
        private readonly IPhysicalProvider _physicalProvider;

        public SetAirLineFinallyOrchestration(IPhysicalProvider physicalProvider)
            : base("Set Air Line Finally", 10)
        {
            _physicalProvider = physicalProvider;
        }

        public override void Execute()
        {
            Status = OrchestratalStatus.Executing;
            try
            {
                // Blocking on Wait keeps Finished from being set before the stop has completed.
                _physicalProvider.Dispenser.StopAllAsync().Wait();
            }
            catch (Exception ex)
            {
                Status = OrchestratalStatus.Faulted;
                _logger.Error("Set Air Line Finally orchestration failed!", ex);
                FireOnExceptionThrown(new OrchestrationException(this,
                    "Orchestration failed! " + ex.Message));

                return;
            }

            Status = OrchestratalStatus.Finished;
        }
    }
}
