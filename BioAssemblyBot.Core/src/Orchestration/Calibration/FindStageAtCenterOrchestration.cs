/*
 * Drives the displacement-sensor tool down over sampling position 1 until its digital input trips,
 * and records the floored Z reached as Height. The constructor resolves sampling positions 1, 2
 * and 4 from the read-only calibration and registers the requirements the tool and calibration
 * data must meet. Execute moves fast to a start point above position 1, slows down, and then makes
 * a sensor-guarded linear descent. On a real robot, a descent that stops without the sensor set
 * and more than 1 unit from the minimum height is retried once, and a second miss faults. Failures
 * mark the orchestration Faulted, send an error event and raise the exception callback, and the
 * finally block returns the print state to Ready.
 */
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Calibration.Gpio;
using BioAssemblyBot.Core.LightController;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Provider;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BioAssemblyBot.Core.Orchestration.Calibration
{
    public sealed class FindStageAtCenterOrchestration : PrintStateOrchestration
    {
        /// <summary>
        /// Result of Execute: the floored local Z where the descent ended, assigned only on the
        /// path that reaches Finished.
        /// </summary>
        public float Height;
        private readonly ILog log = LogManager.GetLogger(typeof(FindStageAtCenterOrchestration));
        private readonly IEventSender eventsender;
        private StageSamplingPosition stagePositionToMoveTo;
        private StageSamplingPosition stagePosition2;
        private StageSamplingPosition stagePosition4;
        private readonly IPhysicalProvider physicalProvider;


        public FindStageAtCenterOrchestration
            (IRobotProvider robot, IEventSender eventsender, IPhysicalProvider physicalProvider) : base(robot, "Find Stage At Center")
        {
            this.eventsender = eventsender;
            this.physicalProvider = physicalProvider;

            // Single throws when there is no entry, or more than one, with the given number, so a
            // bad sampling-position list makes the constructor itself throw; positions 2 and 4 are
            // used only by the null checks below.
            stagePositionToMoveTo = ReadOnlyCalibration.MeasureStageLevel.SamplingPositions.Single(x => x.Number == 1);
            stagePosition2 = ReadOnlyCalibration.MeasureStageLevel.SamplingPositions.Single(x => x.Number == 2);
            stagePosition4 = ReadOnlyCalibration.MeasureStageLevel.SamplingPositions.Single(x => x.Number == 4);

            // The checks are lambdas, so they read calibration and tool state when they are
            // evaluated, not when the orchestration is built.
            var requirements = new List<OrchestrationValidation>
            {
                new OrchestrationValidation(() =>
                    this.physicalProvider != null,
                    "Must have non-null physical provider"),
                new OrchestrationValidation(() =>
                    ReadOnlyCalibration.MeasureStageLevel.SamplingPositions.Any(),
                    "Must have at least one sampling position."),
                new OrchestrationValidation(() =>
                    ReadOnlyCalibration.StorageBays.Bays.Any(x => x.Number == ReadOnlyCalibration.MeasureStageLevel.SamplingPositions.First().StorageBayNumber),
                    "Sampling position 1 does not have a stage configured as a bay."),
                new OrchestrationValidation(() =>
                    this.physicalProvider.Robot.CurrentTool(true)!=null,
                    "Robot must have a tool set."),
                new OrchestrationValidation(() =>
                    this.physicalProvider.Robot.CurrentTool(true).ToolType == ToolType.DisplacementSensor,
                    $"Current tool must be a {ToolType.DisplacementSensor.ToString()}."),
                new OrchestrationValidation(() =>
                    stagePositionToMoveTo != null,
                    "Sampling position 1 cannot be null."),
                new OrchestrationValidation(() =>
                    stagePosition2 != null,
                    "Sampling position 2 cannot be null."),
                new OrchestrationValidation(() =>
                    stagePosition4 != null,
                    "Sampling position 4 cannot be null.")
            };

            this.Requirements = requirements.AsReadOnly();
        }

        public override void Execute()
        {
            Status = OrchestratalStatus.Executing;
            Robot.PrintState = PrintStates.Calibration;
            try
            {
                 log.Info("Find Stage Center");
                Robot.StepDescription = "Find Stage Center";

                // The start is sampling position 1 shifted by the displacement sensor's X/Y
                // offset, at the configured starting height; e.g. position (100, 50) with offsets
                // (10, -5) starts at (110, 45, StartingHeight).
                var startingPoint = new Point3d(
                            stagePositionToMoveTo.Position.XYZ.X + ReadOnlyCalibration.Displacement.OffsetX,
                            stagePositionToMoveTo.Position.XYZ.Y + ReadOnlyCalibration.Displacement.OffsetY,
                            ReadOnlyCalibration.MeasureStageLevel.StartingHeight);
                // The orientation is packed into a Point3d so its three angles can be passed
                // separately to the linear moves below.
                var uvw = new Point3d(stagePositionToMoveTo.Position.UVW.U, stagePositionToMoveTo.Position.UVW.V, stagePositionToMoveTo.Position.UVW.W);

                // The approach uses high speed, high acceleration and the allowed power-high
                // setting; if the move fails, it throws and the orchestration faults.
                Robot.PrepareToMove();
                Robot.PowerHigh = this.Robot.Robot.GetAllowedPowerHighSetting();
                Robot.Speed = ReadOnlyCalibration.Default.HighSpeed;
                Robot.Acceleration = ReadOnlyCalibration.Default.HighAcceleration;
                if (!Robot.GoInLocal(startingPoint, uvw, 1))
                    throw new RobotException("Failed to move to calibration position.");
                // Speed and acceleration are lowered before the sensor-guarded descent, so the
                // stage is approached slowly.
                Robot.Speed = ReadOnlyCalibration.Default.LowSpeed;
                Robot.Acceleration = ReadOnlyCalibration.Default.LowAcceleration;
                // The displacement sensor's Q2 digital input is the stop condition for every
                // descent and is read back afterward to see whether it tripped.
                var displacementSensor = ReadOnlyCalibration.Channels.InputDigital(InputDigitalEnum.DisplacementQ2, true).Value;

                // In simulation the move result is not checked and there is no retry, so Height is
                // taken from wherever the move ends.
                if (Robot.IsSimulation)
                {
                    Robot.LinearMoveInLocalUntil(startingPoint.X,
                        startingPoint.Y,
                        ReadOnlyCalibration.MeasureStageLevel.MinimumHeight,
                        1,
                        displacementSensor,
                        true, uvw.X, uvw.Y, uvw.Z);
                }
                else
                {
                    // Moves straight down at the start X/Y toward MinimumHeight, stopping when the
                    // sensor input trips; all three descents pass the same arguments.
                    if (!Robot.LinearMoveInLocalUntil(startingPoint.X,
                    startingPoint.Y,
                    ReadOnlyCalibration.MeasureStageLevel.MinimumHeight,
                    1,
                    displacementSensor,
                     true, uvw.X, uvw.Y, uvw.Z))
                    {
                        throw new RobotException("Unable to find stage center.");

                    }
                    // A move can report success without the sensor having tripped, so that case is
                    // judged by where the robot stopped.
                    if (!Robot.GetDigitalInput(displacementSensor))
                    {
                        var location = (float)Math.Floor(Robot.Position.Z);
                        // With MinimumHeight 20, a stop at Z 35.7 floors to 35, 15 units away, so
                        // the descent is repeated; a stop at Z 20.4 floors to 20 and is accepted
                        // even though the sensor never tripped.
                        if (Math.Abs(ReadOnlyCalibration.MeasureStageLevel.MinimumHeight - location) > 1)
                        {
                            if (!Robot.LinearMoveInLocalUntil(startingPoint.X,
                        startingPoint.Y,
                        ReadOnlyCalibration.MeasureStageLevel.MinimumHeight,
                        1,
                        displacementSensor,
                         true, uvw.X, uvw.Y, uvw.Z))
                            {
                                throw new RobotException("Unable to find stage center.");

                            }

                            // If the sensor is still not set after the second descent, no stage
                            // was detected at this spot.
                            if (!Robot.GetDigitalInput(displacementSensor))
                            {
                                throw new RobotException("Stage position calibration failed. Move the substrate to an alternative location and try again.");

                            }
                        }
                    }
                }

                // Math.Floor rounds toward negative infinity, so 42.9 becomes 42 and -0.5 becomes
                // -1.
                Height = (float)Math.Floor(Robot.Position.Z);

            }
            catch (Exception ex)
            {
                Status = OrchestratalStatus.Faulted;
                log.Error("Exception Thrown", ex);
                eventsender.SendEvent("Stage Position Calibration", BabEvent.SeverityLevel.Error, null);
                FireOnExceptionThrown(new OrchestrationException(this,"Exception thrown: " + ex.Message));
                // The return skips Finished, while the finally block still resets the print state
                // to Ready.
                return;
            }
            finally
            {
                Robot.PrintState = PrintStates.Ready;
            }
            Status = OrchestratalStatus.Finished;
        }
    }
}
