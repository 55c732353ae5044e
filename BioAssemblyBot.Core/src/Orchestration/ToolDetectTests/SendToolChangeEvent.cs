/*
 * Announces that a storage bay's tool retrieval or insertion position has been reached, by logging
 * a message and adding a Normal event. The constructor validates that an event sender and a bay
 * are supplied. Execute picks the message from the retrieving flag and ends Finished; it has no
 * failure path or catch block of its own, so only an exception from a call it makes would stop it
 * early.
 */
using System.Collections.Generic;
using log4net;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Physical;

namespace BioAssemblyBot.Core.Orchestration.ToolDetectTests
{
    public sealed class SendToolChangeEvent : Components.Orchestration
    {
        private readonly static ILog _log = log4net.LogManager.GetLogger(typeof(SendToolChangeEvent));
        private readonly IEventSender _events;
        private readonly StorageBay _bay;
        private readonly bool _isRetrievingTool;

        public SendToolChangeEvent(IEventSender eventSender, StorageBay bay, bool isRetrieving) : base("SendChangeEvent")
        {
            _events = eventSender;
            _bay = bay;
            _isRetrievingTool = isRetrieving;
            var requirements = new List<OrchestrationValidation>();
            requirements.Add(new OrchestrationValidation(() => _events != null, "Event sender can not be null to check type"));
            requirements.Add(new OrchestrationValidation(() => _bay != null, "Storage bay can not be null to check the type"));
            Requirements = requirements.AsReadOnly();
        }

        public override void Execute()
        {
            Status = OrchestratalStatus.Executing;
            string message;
            // True selects the retrieval message and false the insertion message; the bay
            // description is appended to name the bay.
            if (_isRetrievingTool)
            {
                message = "REACHED: TOOL BAY RETRIEVAL POSITION @ " + _bay.Description;
            }
            else{
                message = "REACHED: TOOL BAY INSERTION POSITION @ " + _bay.Description;
            }

            _log.Info(message);
            EventLog.AddEvent(new BabEvent(message, BabEvent.SeverityLevel.Normal));
            Status = OrchestratalStatus.Finished;
        }
    }
}
