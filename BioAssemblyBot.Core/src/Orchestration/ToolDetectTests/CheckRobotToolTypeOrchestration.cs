/*
 * Verifies that the tool currently loaded on the robot has the expected type, setting Finished on
 * a match and Faulted otherwise. The constructor stores the robot, event sender and expected type
 * and registers validations, including that the expectation is not Unknown. Execute reads the type
 * from the robot's current tool, logs the outcome, records a Normal or Error event, and on any
 * exception sets Faulted before forwarding it through FireOnExceptionThrown.
 */
using System;
using System.Collections.Generic;
using log4net;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Orchestration.Components;

namespace BioAssemblyBot.Core.Orchestration.ToolDetectTests
{
    public sealed class CheckRobotToolTypeOrchestration : Components.Orchestration
    {
        private readonly static ILog _log = LogManager.GetLogger(typeof(CheckRobotToolTypeOrchestration));
        private readonly IRobot _robot;
        private readonly IEventSender _events;
        private readonly ToolType _expectedType;

        public CheckRobotToolTypeOrchestration(IRobot robot, IEventSender eventSender, ToolType expectedToolType) : base("CheckRobotToolTypeOrchestration")
        {
            _robot = robot;
            _events = eventSender;
            _expectedType = expectedToolType;
            var requirements = new List<OrchestrationValidation>();
            requirements.Add(new OrchestrationValidation(() => _robot != null, "Robot can not be null to check type"));
            requirements.Add(new OrchestrationValidation(() => _events != null, "Event sender can not be null to check type"));
            requirements.Add(new OrchestrationValidation(() => _expectedType != Physical.ToolType.Unknown, "The expected tool can not be unknown type"));
            Requirements = requirements.AsReadOnly();
        }

        public override void Execute()
        {
            Status = OrchestratalStatus.Executing;
            try
            {
                // If CurrentTool returns null, the dereference throws and execution ends in the
                // catch block as Faulted.
                ToolType currentToolType = _robot.CurrentTool(true).ToolType;
                if (_expectedType == currentToolType)
                {
                    var message = "TEST PASS: Robot has " + currentToolType.ToString() + " loaded";
                    _log.Info(message);
                    EventLog.AddEvent(new BabEvent(message, BabEvent.SeverityLevel.Normal));
                    Status = OrchestratalStatus.Finished;
                    return;
                }
                // A mismatch is logged at Info level but recorded as an Error event, and Status
                // becomes Faulted before either is written.
                var text = "TEST FAIL: Robot has " + currentToolType.ToString() + " loaded";
                Status = OrchestratalStatus.Faulted;
                _log.Info(text);
                EventLog.AddEvent(new BabEvent(text, BabEvent.SeverityLevel.Error));
                return;
            }
            catch (Exception ex)
            {
                Status = OrchestratalStatus.Faulted;
                FireOnExceptionThrown(new OrchestrationException(this, $"An error occurred while querying the bay tool detection with message: {ex.Message}"));
                return;
            }
            Status = OrchestratalStatus.Finished;
        }
    }
}
