using System;
using System.Runtime.Serialization;
using BioAssemblyBot.Core.Orchestration.Components;
using log4net;

namespace BioAssemblyBot.Core.Orchestration.Events
{
    /// <summary>
    /// Orchestration to add an event to the event log
    /// </summary>
    /// <seealso cref="BioAssemblyBot.Core.Orchestration.Components.Orchestration" />
    [DataContract]
    [KnownType(typeof(EventLogOrchestration))]
    public sealed class EventLogOrchestration : Components.Orchestration
    {
        /// <summary>
        /// The event sender
        /// </summary>
        private readonly IEventSender _eventSender;

        /// <summary>
        /// The event to log
        /// </summary>
        private BabEvent _babEvent;

        /// <summary>
        /// The _log
        /// </summary>
        private readonly ILog _log = LogManager.GetLogger(typeof(EventLogOrchestration));

        /// <summary>
        /// Initializes a new instance of the <see cref="EventLogOrchestration" /> class.
        /// </summary>
        /// <param name="description">The description.</param>
        /// <param name="severityLevel">The severity level.</param>
        public EventLogOrchestration(string description, BabEvent.SeverityLevel severityLevel) 
            : base("Event Log Orchestration", 10, false, null, OrchestratalPriorityLevel.Background, false)
        { 
            // Both constructors route through Initialize so the event can also be replaced after
            // construction.
            var babEvent = new BabEvent(description, severityLevel); 
            Initialize(babEvent); 
        }

        public EventLogOrchestration(BabEvent babEvent) : base("Event Log Orchestration", 10, false, null, OrchestratalPriorityLevel.Background, false)
        {
            Initialize(babEvent);
        }

        /// <summary>
        /// Initializes the specified description.
        /// </summary>
        /// <param name="babEvent">"babEvent".</param>
        public void Initialize(BabEvent babEvent)
        {
            // Not null-checked; a null event surfaces in Execute and is reported as a failed log.
            _babEvent = babEvent;
        }

        /// <summary>
        /// Executes this instance.
        /// </summary>
        public override void Execute()
        {
            Status = OrchestratalStatus.Executing;

            try
            {
                // Log in the database
                EventLog.AddEvent(_babEvent);

                // Logged only after the database write succeeds.
                _log.Info($"Log {_babEvent.EventSeverity} Event Triggered. Description: {_babEvent.Description}");
            }
            catch (Exception ex)
            {
                _log.Error($"Log Event Exception: {ex}");

                // Trigger the On Exception Thrown event
                FireOnExceptionThrown(new OrchestrationException(this, $"Log Event Failed: {ex.Message}"));

                // Faulted is set after the exception event fires, so handlers see the Executing
                // status.
                Status = OrchestratalStatus.Faulted;
                return;
            }

            Status = OrchestratalStatus.Finished;
        }
    }
}
