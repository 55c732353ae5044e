/*
 * Moves the robot in one step to the sensor reading position that the ring-light calibration
 * stores for the chosen tool type. Unlike the path classes, it looks the target up on every
 * Execute call, so a calibration change made after construction is picked up. Failure sets
 * Faulted, logs, sends an error event and raises the base exception hook.
 */
using System;
using System.Collections.Generic;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Provider;

namespace BioAssemblyBot.Core.Orchestration.Calibration.RingLight
{
    public sealed class MoveIntoSensorOrchestration : PrintStateOrchestration
    {
        private readonly IRobotProvider _robot;
        private readonly IEventSender _eventSender;
        private readonly string _name;
        private readonly ToolType _toolType;

        public MoveIntoSensorOrchestration(IRobotProvider robot, IEventSender eventSender,
            ToolType toolType, string name = "RingLight.MoveIntoSensorOrchestration") : base(robot, name)
        {
            _robot = robot;
            _eventSender = eventSender;
            _name = name;
            _toolType = toolType;

            var validations = new List<OrchestrationValidation>
            {
                new OrchestrationValidation(() => _robot != null, name + ": Tool type must be set"),
                new OrchestrationValidation(() => _eventSender != null, name + ": Event sender must be set")
            };

            Requirements = validations.AsReadOnly();
        }

        private static readonly log4net.ILog Log =
            log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public override void Execute()
        {
            Status = OrchestratalStatus.Executing;
            // This lookup is outside the try, so an exception from it is not handled here: it
            // propagates to the caller and leaves Status at Executing.
            var point = ReadOnlyCalibration.RingLightMeasurement.RingLightPosition(_toolType).SensorReadingPosition;
            try
            {
                // A false return is turned into an exception, so refused moves and thrown ones go
                // through the same catch.
                if (!Robot.MoveToPoint(point))
                {
                    throw new RobotException($"{_name}: failed to move the stage to [{point}]");
                }
            }
            catch (Exception e)
            {
                Status = OrchestratalStatus.Faulted;
                Log.Error($"{_name} : Exception ", e);
                _eventSender.SendEvent($"{_name} failed", BabEvent.SeverityLevel.Error);
                FireOnExceptionThrown(new OrchestrationException(this, $"{_name} failure: {e.Message}"));
                return;
            }

            Status = OrchestratalStatus.Finished;
        }
    }
}
