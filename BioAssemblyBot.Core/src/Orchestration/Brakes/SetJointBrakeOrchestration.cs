/*
 * Sets the automated brake of one robot joint to the given on or off state. The constructor
 * registers two requirements: a non-null robot provider and a robot that reports StatusOk. Execute
 * maps the boolean result of SetAutomatedBrake to Finished or Faulted. Only an exception, not a
 * false result, sends an event and raises OrchestrationException.
 */
using System;
using System.Collections.Generic;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Provider;
using log4net;

namespace BioAssemblyBot.Core.Orchestration.Brakes
{
    public sealed class SetJointBrakeOrchestration : Orchestration.Components.Orchestration
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(SetJointBrakeOrchestration));
        private readonly int _jointIndex;
        private readonly bool _status;
        private readonly IRobotProvider _robot;
        private readonly IEventSender _eventSender;

        public SetJointBrakeOrchestration(IRobotProvider robot, IEventSender eventSender, int jointIndex, bool status)
            : base("Set Specific Joint brake", 10)
        {
            _robot = robot;
            _eventSender = eventSender;
            _jointIndex = jointIndex;
            _status = status;

            var reqiurements = new List<OrchestrationValidation>
            {
                new OrchestrationValidation(ValidateRobotProvider, "Robot provider is invalid"),
                new OrchestrationValidation(ValidateRobotStatus, "Robot is not ok")
            };
            Requirements = reqiurements.AsReadOnly();
        }

        public override void Execute()
        {
            Status = OrchestratalStatus.Executing;
            try
            {
                // A false return is treated as a soft failure: Status stays Faulted, an error is
                // logged, and the method returns before the final Finished assignment. No event is
                // sent and no listener is notified.
                Status = _robot.SetAutomatedBrake(_jointIndex, _status)
                    ? OrchestratalStatus.Finished
                    : OrchestratalStatus.Faulted;
                if (Status == OrchestratalStatus.Faulted)
                {
                    _logger.Error("Failed To Set Joint Brake At Index " + _jointIndex + " To " + _status + "!");
                    return;
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the robot call send a
                // SetJointBrakeOrchestrationExceptionOccurred anomaly event and also notify
                // listeners, unlike the false-return path above.
                Status = OrchestratalStatus.Faulted;
                _logger.Error("Set Joint Brake orchestration failed!", ex);
                _eventSender.SendEvent("SetJointBrakeOrchestrationExceptionOccurred", BabEvent.SeverityLevel.Anomaly);
                FireOnExceptionThrown(new OrchestrationException(this,
                    "Orchestration failed! " + ex.Message));

                return;
            }

            Status = OrchestratalStatus.Finished;
        }

        private bool ValidateRobotProvider()
        {
            return _robot != null;
        }

        private bool ValidateRobotStatus()
        {
            return _robot.StatusOk;
        }
    }
}
