/*
 * Captures one camera snapshot from the stage provider and keeps it for callers to read through
 * Snapshot. The constructor registers a single requirement, that the provider is not null. Execute
 * blocks on the provider's asynchronous capture, stores the result and sets Finished. If the
 * capture throws, it sets Faulted, logs the error and raises an exception event. Snapshot is null
 * until a capture succeeds.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.SingleCell;
using BioAssemblyBot.Core.SingleCellStageProvider;
using log4net;

namespace BioAssemblyBot.Core.Orchestration.SingleCell
{
    /// <summary>
    /// Captures one camera snapshot through the stage provider and exposes it through Snapshot.
    /// </summary>
    public sealed class CaptureSingleCellDetectionCameraSnapshotOrchestration : Components.Orchestration
    {
        #region Fields

        private readonly ILog _log = LogManager.GetLogger(typeof(CaptureSingleCellDetectionCameraSnapshotOrchestration));
        private readonly ISingleCellStageProvider _singleCellStageProvider;
        /// <summary>
        /// Written only through SetSnapshot after a capture returns, and never cleared.
        /// </summary>
        private CameraSnapshot _snapshot;

        #endregion

        public CaptureSingleCellDetectionCameraSnapshotOrchestration(ISingleCellStageProvider singleCellStageProvider)
            : base(name: "Capture Single Cell Detection Camera Snapshot", timeout: 10)
        {
            _singleCellStageProvider = singleCellStageProvider;

            // The only precondition is a non-null provider; whether it is connected is not checked
            // here.
            Requirements = new List<OrchestrationValidation>
                               {
                                   new OrchestrationValidation(
                                       validation: SingleCellStageProviderPreCondition,
                                       logMessage: "Can not capture snapshot as the SingleCellStageProvider is not connected to SingleCellStageService.")
                               }.AsReadOnly();
        }

        #region Properties

        public CameraSnapshot Snapshot => _snapshot;
        
        #endregion

        private void SetSnapshot(CameraSnapshot cameraSnapshot)
            => _snapshot = cameraSnapshot;

        public override void Execute()
        {      
            Status = OrchestratalStatus.Executing;
            
            // Reading Result blocks the calling thread until the capture completes. A failed
            // capture reaches the catch wrapped in an AggregateException, so e.Message is that
            // wrapper's text.
            try
            {
                // get a snapshot from stage
                SetSnapshot(_singleCellStageProvider.CaptureSnapshotAsync(CancellationToken.None).Result);
                
                // Reached only when the capture returned without throwing, so Finished always
                // comes with a freshly stored snapshot.
                Status = OrchestratalStatus.Finished;
            }
            catch (Exception e)
            {
                // On failure, Snapshot keeps its previous value, which is null if no capture has
                // succeeded yet.
                Status = OrchestratalStatus.Faulted;
                var message = $"Can not capture single cell detection camera snapshot; Snapshot parameter set to null; {e.Message}";
                _log.Error(message, e);
                // The event carries a fixed message, while the underlying exception text and stack
                // go only to the log.
                FireOnExceptionThrown(new OrchestrationException(this, "Can not capture snapshot from Stage Services"));
            }
        }

        private bool SingleCellStageProviderPreCondition()
            => _singleCellStageProvider != null;
    }
}
