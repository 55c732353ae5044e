/*
 * Moves the robot to the X and Y of safety position 1 while keeping the height and orientation of
 * AboveSensorPosition from MoveLightHeadSensorBaseOrchestration. Execute builds that target and
 * issues one GoToPoint. A refused move or any exception sets Faulted, logs, sends an error event
 * and calls FireOnExceptionThrown. Success sets Finished.
 */
using BioAssemblyBot.Core.Orchestration.Components;
using log4net;
using System;
using BioAssemblyBot.Core.Provider;

namespace BioAssemblyBot.Core.Orchestration.Calibration.LightHead
{
    /// <summary>
    /// Moves to the X and Y of robot safety position 1 at the Z and orientation of the above-sensor
    /// position.
    /// </summary>
    public sealed class GoSafetyLightHeadSensorOrchestration : MoveLightHeadSensorBaseOrchestration
    {
        private readonly ILog log = LogManager.GetLogger(typeof(GoSafetyLightHeadSensorOrchestration));
        private readonly IEventSender eventsender;

        public GoSafetyLightHeadSensorOrchestration(IRobotProvider robot, IEventSender eventSender)
            : base(robot, nameof(GoSafetyLightHeadSensorOrchestration))
        {
            eventsender = eventSender;
        }

        public override void Execute()
        {
            Status = OrchestratalStatus.Executing;
            try
            {
                // AboveSensorPosition comes from the base class and must be set before Execute
                // runs, or the null check below throws.
                var safetyPoint = new CALBETOR.Core.Geometry.SixAxisPoint(Robot.GetSafety(1));

                var aboveLightSensorPosition = this.AboveSensorPosition;
                if (aboveLightSensorPosition == null) { throw new RobotException("Above Light sensor position must be defined"); }
                // For example, a safety point at X 100, Y 50 and a sensor position at Z 30 give a
                // target of (100, 50, 30) with the sensor position's U, V, W. The safety point's
                // own Z and orientation are dropped.
                var goToPosition = new CALBETOR.Core.Geometry.SixAxisPoint(new CALBETOR.Core.Geometry.Point3d(safetyPoint.XYZ.X, safetyPoint.XYZ.Y, aboveLightSensorPosition.XYZ.Z), aboveLightSensorPosition.UVW);

                // A false result is turned into a RobotException so it takes the same fault path
                // as a thrown error.
                if (!Robot.GoToPoint(goToPosition, 1, CALBETOR.Core.Geometry.RobotPartArm.All, false))
                    throw new RobotException("Unable to go to the position above the light sensor.");
            }
            catch (Exception ex)
            {
                Status = OrchestratalStatus.Faulted;
                log.Error("Exception Thrown", ex);
                // The error event is sent before the exception is fired.
                eventsender.SendEvent("Light Calibration System", BabEvent.SeverityLevel.Error, null);
                FireOnExceptionThrown(new OrchestrationException(this,"Exception thrown: " + ex.Message));
                return;
            }
            Status = OrchestratalStatus.Finished;
        }

    }
}
