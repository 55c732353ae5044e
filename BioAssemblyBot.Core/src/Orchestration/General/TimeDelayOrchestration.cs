using System;
using System.Threading;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Orchestration.Components;
using log4net;

namespace BioAssemblyBot.Core.Orchestration.General
{
    /// <summary>
    /// Orchestration which delays the system for a defined amount of time
    /// </summary>
    /// <seealso cref="BioAssemblyBot.Core.Orchestration.Components.Orchestration" />
    public sealed class TimeDelayOrchestration : Components.Orchestration
    {
        /// <summary>
        /// The _log
        /// </summary>
        private readonly ILog _log = LogManager.GetLogger(typeof(TimeDelayOrchestration));

        /// <summary>
        /// The delay
        /// </summary>
        private readonly TimeSpan _delay;

        /// <summary>
        /// The event sender
        /// </summary>
        private readonly IEventSender _eventSender;
        
        public TimeDelayOrchestration(TimeSpan delay, IEventSender eventSender)
            : base(nameof(TimeDelayOrchestration))
        {
            _delay = delay;
            _eventSender = eventSender;
        }

        /// <summary>
        /// Executes this instance.
        /// </summary>
        public override void Execute()
        {
            Status = OrchestratalStatus.Executing;

            try
            {
                _log.Info($"Time Delay beginning for milliseconds");
                // Blocks the calling thread for the full delay; it cannot be cancelled from here.
                Thread.Sleep(_delay);
                _log.Info("Time Delay has ended");
            }
            catch (Exception ex)
            {
                Status = OrchestratalStatus.Faulted;
                _log.Error($"Time Delay failed for milliseconds", ex);
                _eventSender.SendEvent("Time Delay Failed", BabEvent.SeverityLevel.Anomaly);

                // Trigger the On Exception Thrown event
                FireOnExceptionThrown(new OrchestrationException(this, $"Time Delay Failed for milliseconds: {ex.Message}"));
                return;
            }

            Status = OrchestratalStatus.Finished;
        }
    }
}
