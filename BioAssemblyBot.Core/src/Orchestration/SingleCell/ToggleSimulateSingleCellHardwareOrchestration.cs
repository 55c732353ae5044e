/*
 * Flips the single-cell hardware between simulated and real operation as a background
 * orchestration. Execute reads the simulated flag from the single-cell provider only, inverts it
 * and writes that same value to both the single-cell provider and the stage provider. The stage
 * therefore follows the single-cell setting rather than its own. Requirements demand that both
 * providers are non-null. Any exception marks the orchestration faulted and is reported through
 * FireOnExceptionThrown.
 */
using BioAssemblyBot.Core.SingleCell;
using BioAssemblyBot.Core.SingleCellStageProvider;
using BioAssemblyBot.Core.Orchestration.Components;
using log4net;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BioAssemblyBot.Core.Orchestration.SingleCell
{
    /// <summary>
    /// Orchestration for toggling the single-cell hardware simulation state.
    /// </summary>
    [KnownType(typeof(ToggleSimulateSingleCellHardwareOrchestration))]
    [DataContract]
    public sealed class ToggleSimulateSingleCellHardwareOrchestration : Components.Orchestration
    {
        private readonly ILog _log = LogManager.GetLogger(typeof(ToggleSimulateSingleCellHardwareOrchestration));
        private readonly ISingleCellProvider _singleCell;
        private readonly ISingleCellStageProvider _singleCellStageProvider;

        /// <summary>
        /// Create an instance of the orchestration.
        /// </summary>
        /// <param name="singleCellProvider"></param>
        public ToggleSimulateSingleCellHardwareOrchestration
        (
            ISingleCellProvider singleCellProvider,
            ISingleCellStageProvider singleCellStageProvider
        )
            : base(name: "ToggleSimulateSHWOrch", priorityLevel: OrchestratalPriorityLevel.Background)
        {
            _singleCell = singleCellProvider;
            _singleCellStageProvider = singleCellStageProvider;

            List<OrchestrationValidation> _requirements = new List<OrchestrationValidation>
            {
                new OrchestrationValidation(() => _singleCell != null, "SingleCell hardware is not initialized."),
                new OrchestrationValidation(() => _singleCellStageProvider != null, "SingleCellStageProvider hardware is not initialized.")
            };
            Requirements = _requirements.AsReadOnly();
        }

        public override void Execute()
        {
            Status = OrchestratalStatus.Executing;
            try
            {
                // Only the single-cell flag is read. For example, if it reports true, both
                // providers are set to false, even if the stage was already false.
                bool nextSimulateSetting = !_singleCell.GetHardwareSimulated();
                _singleCell.SetHardwareSimulated(nextSimulateSetting);
                // If this call throws, the single-cell provider keeps the value just written while
                // the stage keeps its old one.
                _singleCellStageProvider.SetHardwareSimulated(nextSimulateSetting);
            }
            catch (Exception ex)
            {
                _log.Error("Exception caught during SingleCell toggle simulation orchestration:" + ex);
                FireOnExceptionThrown(new OrchestrationException(this, $"Exception caught during SingleCell toggle simulation orchestration: {ex.Message}"));
                Status = OrchestratalStatus.Faulted;
                return;
            }

            // Reached only when nothing was thrown, because the catch block returns after setting
            // Faulted.
            Status = OrchestratalStatus.Finished;
        }
    }
}
