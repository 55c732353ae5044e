/*
 * Moves the robot straight to the sensor trigger position recorded by the earlier points step.
 * Execute reports its outcome through Status: Executing on entry, Finished after a successful
 * move, and Faulted when anything throws. A failed move becomes a RobotException that carries the
 * target coordinates. The catch logs it, sends an error event and raises an OrchestrationException
 * instead of rethrowing, so callers learn of the failure through Status and that exception event.
 */
using System;
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Provider;
using log4net;

namespace BioAssemblyBot.Core.Orchestration.Calibration.LightHead;

public sealed class MoveLightHeadSensorOrchestration : MoveLightHeadSensorBaseOrchestration
{
    private readonly ILog _log;
    private readonly IEventSender _event;

    public MoveLightHeadSensorOrchestration(IRobotProvider robot, IEventSender eventSender)
        : base(robot, nameof(MoveLightHeadSensorOrchestration))
    {
        _log = LogManager.GetLogger(typeof(MoveLightHeadSensorOrchestration));
        _event = eventSender;
    }

    public override void Execute()
    {
        Status = OrchestratalStatus.Executing;

        try
        {
            _log.Info("** MoveLightHeadSensorOrchestration() Executing");

            var sensorTriggerPosition = SensorTriggerPosition;

            if (!Robot.MoveToPoint(sensorTriggerPosition, 1))
            {
                // The message gives the XYZ position and then the UVW angles of the target, so the
                // log shows where the failed move was aimed.
                var errorMessage = $"({sensorTriggerPosition.XYZ.X}, {sensorTriggerPosition.XYZ.Y}, {sensorTriggerPosition.XYZ.Z}) " +
                                    $"({sensorTriggerPosition.UVW.U}, {sensorTriggerPosition.UVW.V}, {sensorTriggerPosition.UVW.W}) MoveLightHeadSensor Failed";

                throw new RobotException(errorMessage);
            }
        }
        catch (Exception e)
        {
            Status = OrchestratalStatus.Faulted;

            _log.Error("ERROR: Move light sensor", e);
            _event.SendEvent("ERROR: Move Near Tip Sensor", BabEvent.SeverityLevel.Error);
            FireOnExceptionThrown(new OrchestrationException(this, "** MoveLightHeadSensorOrchestration() " + e.Message));
            // Returning here skips the Finished assignment below, so Status stays Faulted.
            return;
        }

        Status = OrchestratalStatus.Finished;
    }
}
