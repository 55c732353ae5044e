/*
 * Moves the robot off the tool sensor to a point clear of it. Execute switches the print state to
 * Calibration and takes the sampling point recorded for the tool type now on the arm. At low power
 * and speed it climbs straight up to a safety plane above that point if it is below it, then
 * travels to the point raised to that plane. It then restores normal power and speed, backs off
 * along the vision tip detector's outside vector and asks for the safe position. Any failed move
 * throws into the catch, which marks the run Faulted and raises the error, and finally puts the
 * print state back.
 */
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Calibration.ToolSensor;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Physical.Robots;
using BioAssemblyBot.Core.Provider;
using log4net;
using System;
using System.Linq;
using BioAssemblyBot.Core.Properties;

namespace BioAssemblyBot.Core.Orchestration.ToolMeasurement
{
	public sealed class MoveAwayFromToolSensorOrchestration : PrintStateOrchestration
	{
        #region Members

        private readonly ILog gui;
        private readonly IPhysicalProvider physical;

        #endregion

        #region Constructors
        public MoveAwayFromToolSensorOrchestration(IRobotProvider robot, IPhysicalProvider physical)
            : base(robot, nameof(MoveAwayFromToolSensorOrchestration))
        {
            gui = LogManager.GetLogger(typeof(MoveAwayFromToolSensorOrchestration));
            this.physical = physical;
        }
        #endregion

        #region Orchestration overrides

        public override void Execute()
		{
            // Executing is set before the try, so the run keeps this status until Finished or
            // Faulted replaces it.
            Status = OrchestratalStatus.Executing;
            // Captured so that it is available after the run; it is written back when the run ends.
            var previousState = Robot.PrintState;

            try
            {
                Robot.PrintState = PrintStates.Calibration;

                gui.Info(Strings.MoveAwayFromToolSensorOrchestration_Status);
                Robot.StepDescription = Strings.MoveAwayFromToolSensorOrchestration_Status;

                gui.Info(Strings.MoveAwayFromToolSensorOrchestration_StartingPosition);

                // First throws InvalidOperationException when no sampling point has the current
                // tool type, so the catch faults the run before any motion; when several match,
                // the earliest in the list is used.
                var exactlyOneValidPoint = ReadOnlyCalibration
                    .ToolSensor
                    .SamplingPoints
                    .Where(a => a.ToolType == physical.Robot.CurrentTool().ToolType)
                    .ToArray()
                    .First()
                    .Pose;

                // Tool 0 is selected before Position is read and before any move, so the height
                // check and both targets are taken under the same tool setting.
                Robot.SetTool(0);
                // The approach runs at the allowed low power with low speed and acceleration; the
                // normal values are set only after the robot has reached the point above the
                // sensor.
                Robot.PowerHigh = Robot.Robot.GetAllowedPowerLowSetting();
                Robot.Speed = ReadOnlyCalibration.Default.LowSpeed;
                Robot.Acceleration = ReadOnlyCalibration.Default.LowAcceleration;
                Robot.RotationSpeed = ReadOnlyCalibration.Default.RotationSpeed;

                var currentPosition = Robot.Position;
                // Example: a sampling point at Z 10 with DistanceAboveToStart 30 gives a plane at
                // 40; from Z 25 the arm rises 15, and from Z 50 it makes no vertical move.
                var safetyPlaneZ = exactlyOneValidPoint.XYZ.Z + ReadOnlyCalibration.ToolSensor.DistanceAboveToStart;
                
                if (currentPosition.Z < safetyPlaneZ)
                {
                    // A pure Z move clears the sensor before any sideways travel, so the move to
                    // the sampling XY starts at or above the plane height.
                    if (!Robot.LinearRelativeMoveInLocal(
                            1, 
                            x: 0, 
                            y: 0, 
                            z: safetyPlaneZ - currentPosition.Z, 
                            rx: 0, 
                            ry: 0, 
                            rz: 0, 
                            u: 0, 
                            v: 0, 
                            w: 0
                        ))
                    {
                        throw new RobotException(Strings.MoveAwayFromToolSensorOrchestration_FailedToMoveUp);
                    }
                }

                // Target is the sampling point's X and Y at the safety plane height, with the
                // sampling orientation.
                if (!Robot.GoInLocal(
                    pt: new Point3d(exactlyOneValidPoint.XYZ.X, exactlyOneValidPoint.XYZ.Y, exactlyOneValidPoint.XYZ.Z + ReadOnlyCalibration.ToolSensor.DistanceAboveToStart),
                    uvw: new Point3d(exactlyOneValidPoint.UVW.U, exactlyOneValidPoint.UVW.V, exactlyOneValidPoint.UVW.W),
                    coordinateSpace: 0
                ))
                {
                    throw new RobotException(Strings.MoveAwayFromToolSensorOrchestration_FailedToMoveToXyz);
                }

                Robot.PowerHigh = Robot.Robot.GetAllowedPowerHighSetting();
                Robot.Speed = ReadOnlyCalibration.Default.Speed;
                Robot.Acceleration = ReadOnlyCalibration.Default.Acceleration;
                Robot.RotationSpeed = ReadOnlyCalibration.Default.RotationSpeed;

                // Math.Abs keeps the retreat along the outside vector even if DistanceAwayAtEnd is
                // stored negative: a vector (0, 1, 0) with a value of -20 gives a move of (0, 20,
                // 0).
                var translatedXYZ = physical.VisionTipDetector.DistanceOutsideVector * Math.Abs(ReadOnlyCalibration.ToolSensor.DistanceAwayAtEnd);
                if (!Robot.LinearRelativeMoveInLocal(1,
                        translatedXYZ.X, translatedXYZ.Y, translatedXYZ.Z,
                        0, 0, 0, 0, 0, 0))
                {
                    throw new RobotException(Strings.MoveAwayFromToolSensorOrchestration_Failed);
                }

                // A failed move to safety only logs a warning; the run still ends Finished.
                if (!Robot.MoveToSafety()) 
                {
                    gui.Warn(Strings.MoveAwayFromToolSensorOrchestration_Warning);
                }

                Status = OrchestratalStatus.Finished;
            }
            catch (Exception e)
            {
                Status = OrchestratalStatus.Faulted;

                gui.Warn($@"{Strings.MoveAwayFromToolSensorOrchestration_Error} {e}");
                // An AggregateException carries several causes, so their messages are joined one
                // per line; any other exception passes its own message.
                if (!(e is AggregateException ae))
                {
                    FireOnExceptionThrown(new OrchestrationException(this, e.Message));
                }
                else
                {
                    FireOnExceptionThrown(new OrchestrationException(this, string.Join("\r\n", ae.InnerExceptions.Select(x => x.Message))));
                }
            }
            finally
            {
                // A state set elsewhere during the run (a pause or an emergency stop) is kept.
                if (Robot.PrintState == PrintStates.Calibration || Robot.PrintState == PrintStates.Unknown)
                {
                    Robot.PrintState = previousState;
                }
            }
        }

        #endregion
    }
}
