/*
 * Drives the robot along the calibrated ring-light path for the given tool type, from the path's
 * first point to its last point near the sensor, one point at a time. The path is read once in the
 * constructor and shared with subclasses through a protected field. Execute reports failure by
 * setting Faulted, logging, sending an error event and raising the base exception hook.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Provider;

namespace BioAssemblyBot.Core.Orchestration.Calibration.RingLight
{
    public class HomeToSensorSafetyOrchestration : PrintStateOrchestration
    {
        /// <summary>
        /// Protected so a subclass constructor can reorder it before Execute runs; the validation
        /// lambda below reads this field, not a copy, so it sees any such change.
        /// </summary>
        protected readonly List<CALBETOR.Core.Geometry.SixAxisPoint> _pathToSafetyNearSensor;

        private readonly IEventSender _eventSender;
        private readonly string _name;

        public HomeToSensorSafetyOrchestration(IRobotProvider robot, IEventSender eventSender,
            ToolType toolType, string name = "RingLight.HomeToSensorSafetyOrchestration") : base(robot, name)
        {
            _pathToSafetyNearSensor = ReadOnlyCalibration.RingLightMeasurement.RingLightPosition(toolType).PathFromHomeToSensorSafety;

            _eventSender = eventSender;
            _name = name;

            var validations = new List<OrchestrationValidation>
            {
                new OrchestrationValidation(() => Robot != null, name + ": Tool type must be set"),
                new OrchestrationValidation(() => _eventSender != null, name + ": Event sender must be set"),
                new OrchestrationValidation(() => _pathToSafetyNearSensor.Any(), name + ": Path to Safety Position required")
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
                // Points are visited in list order. The first failed move throws, so later points
                // are never attempted and the robot stays where that move left it.
                foreach (var point in _pathToSafetyNearSensor)
                {
                    if (!Robot.MoveToPoint(point))
                    {
                        throw new RobotException($"{_name}: failed to move the stage to [{point}]");
                    }
                }
            }
            catch (Exception e)
            {
                Status = OrchestratalStatus.Faulted;
                Log.Error($"{_name} : Exception ", e);
                _eventSender.SendEvent($"{_name} failed", BabEvent.SeverityLevel.Error);
                FireOnExceptionThrown(new OrchestrationException(this, $"{_name} failure: {e.Message}"));
                // Returning here keeps Status at Faulted instead of falling through to Finished.
                return;
            }

            Status = OrchestratalStatus.Finished;
        }
    }
}
