/*
 * Checks whether a storage bay holds a tool of an expected type and reports the result as an
 * orchestration status, a log line and, for a present tool, an event. The constructor stores the
 * bay and the expected type and registers validations, one of which rejects Unknown as the
 * expectation. Execute asks the bay for its current tool, then combines the bay's own
 * appropriateness test with an equality test against the expected type to choose Finished or
 * Faulted. An empty bay ends Finished, and any exception sets Faulted and is forwarded through
 * FireOnExceptionThrown.
 */
using System;
using System.Collections.Generic;
using log4net;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Orchestration.Components;

namespace BioAssemblyBot.Core.Orchestration.ToolDetectTests
{
    public sealed class CheckBayToolTypeOrchestration : Components.Orchestration
    {
        private readonly static ILog _log = LogManager.GetLogger(typeof(CheckRobotToolTypeOrchestration));
        private readonly IEventSender _events;
        private readonly StorageBay _bay;
        private readonly ToolType _expectedToolType;

        public CheckBayToolTypeOrchestration(IEventSender eventSender, StorageBay bay, ToolType expectedToolType) : base("CheckRobotToolTypeOrchestration")
        {
            _events = eventSender;
            _bay = bay;
            _expectedToolType = expectedToolType;
            var requirements = new List<OrchestrationValidation>();
            // Each requirement is a lambda over the fields, so it reads their values whenever it
            // is evaluated rather than only at construction.
            requirements.Add(new OrchestrationValidation(() => _events != null, "Event sender can not be null to check type"));
            requirements.Add(new OrchestrationValidation(() => _bay != null, "Storage bay can not be null to check the type"));
            // Unknown is rejected as an expectation, so a tool reporting that type can never
            // pass.
            requirements.Add(new OrchestrationValidation(() => _expectedToolType != Physical.ToolType.Unknown, "The expected tool can not be unknown type"));
            Requirements = requirements.AsReadOnly();
        }

        public override void Execute()
        {
            Status = OrchestratalStatus.Executing;
            string message;
            try
            {
                //1. Check if there is a tool inside the bay

                Tool tool = _bay.CurrentTool(true);
                // An empty bay counts as Finished rather than Faulted, so the check only fails
                // when a tool is present; this outcome writes a log line but adds no event.
                if (tool == null)
                {
                    message = $"{_bay.Description} did not find a tool in the storage bay";
                    _log.Info(message);
                    Status = OrchestratalStatus.Finished;
                    return;
                }

                //2. If there is a tool, is it the expected tool type?

                var retrievedToolType = tool.ToolType;
                // Both tests are computed before branching so that the three outcomes below can be
                // chosen from their combination.
                var isAppropriateType = _bay.IsAppropriateToolType(retrievedToolType, out string reason);
                var isExpectedTool = retrievedToolType == _expectedToolType;
                //yes --> success!
                if (isAppropriateType && isExpectedTool)
                {
                    message = string.Format("{0} has TOOL IDENTIFICATION TEST PASS of {1}", _bay.Description, retrievedToolType);
                    _log.Info(message);
                    EventLog.AddEvent(new BabEvent(message, BabEvent.SeverityLevel.Normal));
                    Status = OrchestratalStatus.Finished;
                    return;
                }
                // Reached when the bay accepts the type but it differs from the expectation; the
                // format places the expected type in slot 2 and the actual type in slot 1, so the
                // text reads "expected X got Y".
                if (isAppropriateType)
                {
                    message = string.Format("{0} has TOOL IDENTIFICATION TEST FAILURE, expected {2} got {1}", _bay.Description, retrievedToolType, _expectedToolType);
                    _log.Error(message);
                    EventLog.AddEvent(new BabEvent(message, BabEvent.SeverityLevel.Error));
                    Status = OrchestratalStatus.Faulted;
                    return;
                }
                //no --> fail!
                message = string.Format("{0} has TOOL IDENTIFICATION TEST FAILURE {1}", _bay.Description, retrievedToolType);
                // Reached whenever the bay rejects the type, whether or not it equals the
                // expectation; the message carries the actual type but not the bay's reason text.
                _log.Error(message);
                EventLog.AddEvent(new BabEvent(message, BabEvent.SeverityLevel.Error));
                Status = OrchestratalStatus.Faulted;
            }
            catch (Exception ex)
            {
                // Any exception from the bay query or the type checks lands here, and Status is
                // already Faulted when the exception is raised to listeners.
                Status = OrchestratalStatus.Faulted;
                FireOnExceptionThrown(new OrchestrationException(this, $"An error occurred while querying the bay tool detection with message: {ex.Message}"));
            }
        }
    }
}
