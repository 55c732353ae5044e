/*
 * Moves the robot to a point beside the light-head sensor. The target starts from the tip-detect
 * entry position and is shifted along X by DistanceOutside. Its height and orientation are then
 * replaced by those of the above-sensor position. All inputs come from the earlier points step
 * through the base-class properties. DistanceOutside is checked for null before any move. Failures
 * follow the same pattern as the other light-head moves: Status becomes Faulted, the error is
 * logged, an error event is sent and an OrchestrationException is raised.
 */
using System;
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Provider;
using log4net;

namespace BioAssemblyBot.Core.Orchestration.Calibration.LightHead;

public sealed class MoveOutsideLightHeadSensorOrchestration : MoveLightHeadSensorBaseOrchestration
{
    private readonly ILog _log;
    private readonly IEventSender _event;

    public MoveOutsideLightHeadSensorOrchestration(IRobotProvider robot, IEventSender eventSender)
        : base(robot, nameof(MoveOutsideLightHeadSensorOrchestration))
    {
        _log = LogManager.GetLogger(typeof(MoveOutsideLightHeadSensorOrchestration));
        _event = eventSender;
    }

    public override void Execute()
    {
        Status = OrchestratalStatus.Executing;

        try
        {
            _log.Info("** MoveOutsideLightHeadSensorOrchestration() Executing");

            if (DistanceOutside == null)
            {
                throw new RobotException("MoveOutsideLightHeadSensorOrchestration(): DistanceOutside Required");
            }

            var aboveSensorPosition = AboveSensorPosition;

            var outside = new SixAxisPoint(TipDetectEntryPosition);
            // The double distance is narrowed to float before it is added. For example, an entry X
            // of 100 and a DistanceOutside of 5 give a target X of 105.
            outside.XYZ.X += (float)DistanceOutside.Value;
            // The entry position supplies only X and Y. Z and the UVW angles come from the
            // above-sensor position, so the robot stays at the height above the sensor.
            outside.XYZ.Z = aboveSensorPosition.XYZ.Z;
            outside.UVW = aboveSensorPosition.UVW;

            if (!Robot.MoveToPoint(outside, 1))
            {
                // F3 prints each coordinate with three decimals in the failure message.
                var errorMessage = $"({outside.XYZ.X:F3}, {outside.XYZ.Y:F3}, {outside.XYZ.Z:F3}) " +
                                   $"({outside.UVW.U:F3}, {outside.UVW.V:F3}, {outside.UVW.W:F3}) MoveOutsideToolSensorOrchestration Failed";

                throw new RobotException(errorMessage);
            }
        }
        catch (Exception e)
        {
            Status = OrchestratalStatus.Faulted;

            _log.Error("ERROR: Move light sensor", e);
            _event.SendEvent("ERROR: Move Near Tip Sensor", BabEvent.SeverityLevel.Error);
            FireOnExceptionThrown(new OrchestrationException(this, "** MoveOutsideLightHeadSensorOrchestration() " + e.Message));
            return;
        }

        Status = OrchestratalStatus.Finished;
    }
}
