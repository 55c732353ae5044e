/*
 * Moves the robot to a stage sampling position in two stages. First it makes a fast move to a
 * starting point directly above the sample, at the calibrated starting height and with the
 * sample's UVW angles. Then, if Validate passes, it makes a slow linear move down to the sample
 * point. Validate runs between the two moves, so a failed check leaves the robot at the starting
 * height. Any failure sets Status to Faulted, logs the error, sends an error event and raises an
 * OrchestrationException.
 */
using System;
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Provider;
using log4net;

namespace BioAssemblyBot.Core.Orchestration.Calibration;

public sealed class MoveToSamplingPositionOrchestration : PrintStateOrchestration
{
    private readonly ILog _log;
    private readonly IEventSender _event;

    private readonly StageSamplingPosition _sample;

    public MoveToSamplingPositionOrchestration(IRobotProvider robot, IEventSender eventSender, StageSamplingPosition sample)
        : base(robot, nameof(MoveToSamplingPositionOrchestration))
    {
        _log = LogManager.GetLogger(typeof(MoveToSamplingPositionOrchestration));
        _event = eventSender;
        _sample = sample;
    }

    public override void Execute()
    {
        Status = OrchestratalStatus.Executing;

        try
        {
            _log.Info($"** MoveToSamplingPositionOrchestration() {_sample.Location}");
            Robot.StepDescription = $"** MoveToSamplingPositionOrchestration() {_sample.Location}";

            // point holds only the sample's XYZ and becomes the target of the final linear move.
            var point = _sample.Position.XYZ;
            var angles = new Point3d(_sample.Position.UVW.U, _sample.Position.UVW.V, _sample.Position.UVW.W);
            // The starting point keeps the sample's X and Y but takes its Z from
            // MeasureStageLevel.StartingHeight. For example, a sample at (120, 80, 5) with a
            // starting height of 40 gives (120, 80, 40).
            var starting = new Point3d(point.X, point.Y, ReadOnlyCalibration.MeasureStageLevel.StartingHeight);

            // PrepareToMove and the power setting are applied before any speed change or move.
            Robot.PrepareToMove();
            Robot.PowerHigh = Robot.Robot.GetAllowedPowerHighSetting();
            // Move above sample
            Robot.Speed = ReadOnlyCalibration.Default.HighSpeed;
            Robot.Acceleration = ReadOnlyCalibration.Default.HighAcceleration;
            if (!Robot.GoInLocal(starting, angles, 1))
            {
                throw new RobotException("MoveToSamplingPositionOrchestration(): Move to starting failed");
            }

            // Verify all systems for bioprinting.
            if (!Validate(out var errors))
            {
                // The failed checks are joined with ", " into a single message.
                throw new RobotException("MoveToSampling Position: Validation failed for:"
                                         + string.Join(", ", errors.ToArray()));
            }

            // Low speed and acceleration are set only for the final descent to the sample.
            Robot.Speed = ReadOnlyCalibration.Default.LowSpeed;
            Robot.Acceleration = ReadOnlyCalibration.Default.LowAcceleration;
            if (!Robot.LinearMoveInLocal(point, 1))
            {
                throw new RobotException("MoveToSamplingPositionOrchestration(): Move to sample failed");
            }
        }
        catch (Exception ex)
        {
            Status = OrchestratalStatus.Faulted;

            _log.Error("MoveToSamplingPositionOrchestration Error", ex);
            _event.SendEvent("MoveToSamplingPositionOrchestration Error", BabEvent.SeverityLevel.Error);
            FireOnExceptionThrown(new OrchestrationException(this, "** MoveToSamplingPositionOrchestration() " + ex.Message));
            return;
        }

        Status = OrchestratalStatus.Finished;
    }
}
