/*
 * Stops the temperature holder of the temperature-controlled storage bay whose Number equals the
 * given bay number. The constructor requires such a bay to exist. Execute looks it up again and
 * calls Stop. A missing bay or any exception from Stop is logged, reported through
 * FireOnExceptionThrown, and leaves Status at Faulted.
 */
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Temperature;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BioAssemblyBot.Core.Orchestration.StorageBays
{
    public class StopStorageBayTemperatureControlOrchestration : Components.Orchestration
    {
        private readonly IPhysicalProvider physicalProvider;

        /// <summary>
        /// Compared directly with TemperatureStorageBay.Number, with no offset applied.
        /// </summary>
        private readonly int storageBayIndex;

        private readonly log4net.ILog logger = log4net.LogManager.GetLogger(typeof(StopStorageBayTemperatureControlOrchestration));

        public StopStorageBayTemperatureControlOrchestration(IPhysicalProvider physicalProvider, int bayNumber)
            : base(nameof(StopStorageBayTemperatureControlOrchestration))
        {
            this.physicalProvider = physicalProvider;
            storageBayIndex = bayNumber;

            List<OrchestrationValidation> requirements = new List<OrchestrationValidation>()
            {
                new OrchestrationValidation(()=> physicalProvider != null, nameof(physicalProvider)),
                new OrchestrationValidation(()=> physicalProvider.TemperatureStorageBays.Any(Requires), nameof(TemperatureStorageBay))
            };

            Requirements = requirements.AsReadOnly();
        }

        public override void Execute()
        {
            Status = OrchestratalStatus.Executing;

            try
            {
                // The lookup is repeated at execution. When no bay matches, KeyNotFoundException
                // is thrown and handled by the catch below.
                TemperatureStorageBay storageBay = physicalProvider.TemperatureStorageBays.FirstOrDefault(Satisfies);
                if (storageBay == null)
                {
                    throw new KeyNotFoundException($"Storage Bay with bay number {storageBayIndex} was not " +
                        $"found in {nameof(StopStorageBayTemperatureControlOrchestration)}");
                }

                // Unlike the start orchestration, stopping needs no mode or tool-type check.
                storageBay.TemperatureToolHolder.Stop();
                logger.Info($"The Temperature-Controlled Storage Bay {storageBayIndex} has been stopped.");
            }
            catch (Exception e)
            {
                // Every failure path sets Faulted after the event has fired and returns, so
                // Finished is reached only after a successful Stop.
                logger.Error($"An error occurred while stopping the Temperature-Controlled Storage Bay: {e}");
                FireOnExceptionThrown(new OrchestrationException(this, "Failed to stop the Temperature-Controlled Storage Bay: "
                                                                       + e.Message));
                Status = OrchestratalStatus.Faulted;
                return;
            }

            Status = OrchestratalStatus.Finished;
        }

        private bool Requires(TemperatureStorageBay t)
        {
            return t.Number == storageBayIndex;
        }

        /// <summary>
        /// Same number match as Requires. This one is used at execution time rather than during
        /// validation.
        /// </summary>
        private bool Satisfies(TemperatureStorageBay t)
        {
            return t.Number == storageBayIndex;
        }

    }
}
