using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.SingleCell;
using BioAssemblyBot.Core.Orchestration.Components;
using log4net;
using System;
using System.Collections.Generic;
using System.Threading;
using System.ServiceModel;

namespace BioAssemblyBot.Core.Orchestration.SingleCell
{
    /// <summary>
    /// Orchestration for focusing the single-cell camera, and relaying the determined offset.
    /// </summary>
    public sealed class SingleCellAutoFocusTipExtensionOrchestration : Components.Orchestration
    {
        private readonly ILog _log = LogManager.GetLogger(typeof(SingleCellAutoFocusTipExtensionOrchestration));
        private readonly ISingleCellProvider _provider;

        /// <summary>
        /// The resultant offset. <see langword="null"/> if the offset could not be determined.
        /// </summary>
        public Point3d Offset;

        /// <summary>
        /// Create an instance of the orchestration.
        /// </summary>
        /// <param name="singleCellProvider"></param>
        public SingleCellAutoFocusTipExtensionOrchestration(ISingleCellProvider singleCellProvider)
        : base(name: "SCTipExtensionOrch")
        {
            _provider = singleCellProvider;
            // Offset stays null here until a successful run copies the returned offset into it.
            Offset    = null;

            List<OrchestrationValidation> _requirements = new List<OrchestrationValidation>
            {
                new OrchestrationValidation(() => _provider != null, "SingleCell hardware is not initialized.")
            };
            Requirements = _requirements.AsReadOnly();
        }

        public override void Execute()
        {
            Status = OrchestratalStatus.Executing;
            try
            {
                (bool success, string message, Point3d offset) = _provider.TryMoveToStageCameraAndAutofocusAsync(CancellationToken.None).Result;

                // A failed autofocus is turned into an exception so that logging, Faulted status
                // and the exception event all run through the single catch below.
                if (!success)
                {
                    _log.Error(message);
                    throw new Exception(message);
                }

                Offset = offset;
                Status = OrchestratalStatus.Finished;
            }
            catch (Exception ex)
            {
                Status = OrchestratalStatus.Faulted;
                _log.Error(ex);
                FireOnExceptionThrown(new OrchestrationException(this, ex.Message));
            }
        }
    }
}
