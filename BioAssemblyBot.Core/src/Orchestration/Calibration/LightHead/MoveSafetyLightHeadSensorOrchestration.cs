/*
 * Moves the robot to a safety point at the height above the light-head sensor. X and Y come from
 * the point that Robot.GetSafety(1) returns. Z and the UVW orientation come from the above-sensor
 * position recorded by the earlier points step. A null AboveSensorPosition throws before any move
 * is made. Status, logging, the error event and the raised OrchestrationException follow the same
 * pattern as the other light-head moves.
 */
using System;
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Provider;
using log4net;

namespace BioAssemblyBot.Core.Orchestration.Calibration.LightHead;

public sealed class MoveSafetyLightHeadSensorOrchestration : MoveLightHeadSensorBaseOrchestration
{
    private readonly ILog _log;
    private readonly IEventSender _event;

    public MoveSafetyLightHeadSensorOrchestration(IRobotProvider robot, IEventSender eventSender)
        : base(robot, nameof(MoveSafetyLightHeadSensorOrchestration))
    {
        _log = LogManager.GetLogger(typeof(MoveSafetyLightHeadSensorOrchestration));
        _event = eventSender;
    }

    public override void Execute()
    {
        Status = OrchestratalStatus.Executing;

        try
        {
            // Only the X and Y of this safety point are used when the target is built below.
            var physical = new SixAxisPoint(Robot.GetSafety(1));

            var aboveSensorPosition = AboveSensorPosition;

            if (aboveSensorPosition == null)
            {
                throw new RobotException("MoveOutsideLightHeadSensorOrchestration(): AboveSensorPosition Required");
            }

            // Example: a safety point of (50, 20, 300) and an above-sensor Z of 120 give a target
            // of (50, 20, 120) with the above-sensor angles.
            var safety = new SixAxisPoint(new Point3d(physical.XYZ.X, physical.XYZ.Y, aboveSensorPosition.XYZ.Z),
                aboveSensorPosition.UVW);

            if (!Robot.MoveToPoint(safety, 1))
            {
                throw new RobotException("MoveOutsideLightHeadSensorOrchestration() MoveToPoint Failed");
            }
        }
        catch (Exception e)
        {
            Status = OrchestratalStatus.Faulted;

            _log.Error("ERROR: Move light sensor", e);
            _event.SendEvent("ERROR: Move Near Tip Sensor", BabEvent.SeverityLevel.Error);
            FireOnExceptionThrown(new OrchestrationException(this, "** MoveSafetyLightHeadSensorOrchestration() " + e.Message));
            return;
        }

        Status = OrchestratalStatus.Finished;
    }
}
