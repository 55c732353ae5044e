/*
 * Moves the robot to a safe position at high speed while showing a rollback message in the step
 * description. Execute prepares the robot to move, sets power to the allowed high setting and sets
 * speed and acceleration to the storage bays' high values, then calls MoveToSafety. A false result
 * is turned into a RobotException, so it follows the same catch path as any other failure: a
 * Faulted status, a CalibrationRollbackFailed anomaly event and an OrchestrationException.
 * Calibration values are read only for speed and acceleration; none are written.
 */
using System;
using System.Collections.Generic;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Provider;
using log4net;

namespace BioAssemblyBot.Core.Orchestration.Calibration
{
    public sealed class DisplacementCalibrationRollbackOrchestration : Orchestration.Components.Orchestration
    {
        private readonly IEventSender _eventSender;
        private readonly IRobotProvider _robot;
        private readonly ILog _logger = LogManager.GetLogger(typeof(DisplacementCalibrationRollbackOrchestration));

        public DisplacementCalibrationRollbackOrchestration(IRobotProvider robot, IEventSender eventSender)
            : base("Calibration Rollback", 10)
        {
            _robot = robot;
            _eventSender = eventSender;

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
                _robot.StepDescription = "Rolling back displacement calibration";
                _robot.PrepareToMove();
                // Power, speed and acceleration are set before MoveToSafety so that the move runs
                // with them.
                _robot.PowerHigh = _robot.Robot.GetAllowedPowerHighSetting();
                _robot.Speed = ReadOnlyCalibration.StorageBays.HighSpeed;
                _robot.Acceleration = ReadOnlyCalibration.StorageBays.HighAcceleration;
                if (!_robot.MoveToSafety(true, true))
                    throw new RobotException("Unable to move to a safe place");
            }
            catch (Exception ex)
            {
                Status = OrchestratalStatus.Faulted;
                _logger.Error("Rollback orchestration failed!", ex);
                _eventSender.SendEvent("CalibrationRollbackFailed", BabEvent.SeverityLevel.Anomaly);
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
