/*
 * Builds a snapshot of the storage bays sorted by bay number and records, for each bay, the type
 * and identifier of the tool currently in it. Execute publishes the sorted array in Bays and fills
 * each entry's HadToolIdentifier in place. An exception marks the orchestration Faulted, logs it
 * and raises the exception callback.
 */
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Physical;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BioAssemblyBot.Core.Orchestration.Calibration
{
    public sealed class GetStorageBayCalibrationsOrchestration : Components.Orchestration
    {
        private IPhysicalProvider physicalProvider;
        /// <summary>
        /// Holds the provider's own bay objects, ordered by Number, so setting HadToolIdentifier
        /// changes those objects; it stays null until Execute runs.
        /// </summary>
        public StorageBay[] Bays;
        private readonly ILog log = LogManager.GetLogger(typeof(GetStorageBayCalibrationsOrchestration));

        public GetStorageBayCalibrationsOrchestration(IPhysicalProvider physicalProvider)
            : base("Get Storage Bay Calibration Orchestration", 10)
        {
            this.physicalProvider = physicalProvider;

            var requirements = new List<OrchestrationValidation>
            {
                new OrchestrationValidation(() =>
                    this.physicalProvider != null,
                    "Must have non-null physical provider")
            };

            Requirements = requirements.AsReadOnly();
        }

        public override void Execute()
        {
            Status = OrchestratalStatus.Executing;

            try
            {
                log.Info("Get Storage Bay Calibration Orchestration");

                Bays = physicalProvider.StorageBays.OrderBy(x => x.Number).ToArray();

                foreach (var storageBay in Bays)
                {
                    if (physicalProvider == null)
                    {
                        storageBay.HadToolIdentifier = null;
                        return;
                    }

                    // Looks the bay up again in the provider by number; a missing match clears the
                    // identifier and moves on to the next bay.
                    var physicalBay = physicalProvider.StorageBays.FirstOrDefault(x => x.Number == storageBay.Number);
                    if(physicalBay == null)
                    {
                        storageBay.HadToolIdentifier = null;
                        continue;
                    }

                    var tool = physicalBay.CurrentTool();
                    // An empty bay gets ToolType.Unknown with a null identifier rather than a null
                    // ToolIdentifier, which keeps it distinct from a bay whose lookup failed.
                    storageBay.HadToolIdentifier = new ToolIdentifier(tool?.ToolType ?? ToolType.Unknown, tool?.Identifier);
                }
                log.Info("Get Storage Bay Calibration Orchestration Completed");
            }
            catch (Exception ex)
            {
                Status = OrchestratalStatus.Faulted;
                log.Error("Exception Thrown", ex);
                FireOnExceptionThrown(new OrchestrationException(this, "Exception thrown: " + ex.Message));
                return;
            }
            Status = OrchestratalStatus.Finished;
        }
    }
}
