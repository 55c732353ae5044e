/*
 * Moves the robot out of the ring-light sensor to the safe position near it. That position is the
 * last point of the calibrated home-to-sensor path for the tool type, and the rest of the path is
 * not used. The point is captured once at construction. Execute makes a single move and reports
 * failure the same way as the other ring-light steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Provider;

namespace BioAssemblyBot.Core.Orchestration.Calibration.RingLight
{
    public sealed class MoveOutOfSensorOrchestration : PrintStateOrchestration
    {
        private readonly CALBETOR.Core.Geometry.SixAxisPoint _nearSensorSafePosition;

        private readonly IRobotProvider _robot;
        private readonly IEventSender _eventSender;
        private readonly string _name;

        public MoveOutOfSensorOrchestration(IRobotProvider robot, IEventSender eventSender,
            ToolType toolType, string name = "RingLight.MoveOutOfSensorOrchestration") : base(robot, name)
        {
            var posList = ReadOnlyCalibration.RingLightMeasurement.RingLightPosition(toolType).PathFromHomeToSensorSafety;

            // On an empty path, LastOrDefault yields the type's default value instead of throwing;
            // the Any check below reports that case as an unmet requirement.
            _nearSensorSafePosition = posList.LastOrDefault();

            _robot = robot;
            _eventSender = eventSender;
            _name = name;

            var validations = new List<OrchestrationValidation>
            {
                new OrchestrationValidation(() => _robot != null, name + ": Tool type must be set"),
                new OrchestrationValidation(() => _eventSender != null, name + ": Event sender must be set"),
                new OrchestrationValidation(() => posList.Any(), name + ": Path from Safety Position required")
            };

            Requirements = validations.AsReadOnly();
        }

        private static readonly log4net.ILog Log =
            log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public override void Execute()
        {
            Status = OrchestratalStatus.Executing;
            try
            {
                // A false return is converted to an exception so it shares the failure handling
                // below.
                if (!Robot.MoveToPoint(_nearSensorSafePosition))
                {
                    throw new RobotException($"failed to move the stage to [{_nearSensorSafePosition}]");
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
