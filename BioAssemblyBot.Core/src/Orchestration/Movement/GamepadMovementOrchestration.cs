/*
 * Runs a polling loop that turns gamepad input into continuous-path robot moves until the Back
 * button cancels it, Status leaves Executing, or the gamepad disconnects. Holding Up steps V
 * toward 0 and W toward ±180. Holding the left shoulder lets the sticks rotate V and W. Otherwise
 * the sticks move X, Y and Z and the triggers rotate U. The right shoulder switches every mode to
 * its high-speed step sizes. The print state is saved and set to Calibration for the run, and is
 * put back when the loop ends normally.
 */
using System;
using log4net;
using BioAssemblyBot.Core.Calibration;
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Gamepad;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Provider;
using System.Collections.Generic;
using BioAssemblyBot.Core.Physical;
using System.Threading;

namespace BioAssemblyBot.Core.Orchestration.Movement
{
    ///<Summary>
    ///Allows the user to control the robot using a controller.
    ///</Summary>
    public class GamepadMovementOrchestration : Components.Orchestration
    {
        ///<Summary>
        /// The logger for GamepadMovementOrchestration
        ///</Summary>
        private readonly ILog log = LogManager.GetLogger(typeof(GamepadMovementOrchestration));

        private readonly IRobotProvider robot;
        private readonly IGamepad gamepad;
        /// <summary>
        /// Created once per instance and never reset. After a cancel it stays cancelled, so a later
        /// Execute on the same instance leaves its loop at the first check.
        /// </summary>
        private readonly CancellationTokenSource tokenSource = new CancellationTokenSource();

        #region Constructor and Validation

        #region Constructor
        ///<Summary>
        ///Allows the user to control the robot using a controller.
        ///</Summary>
        public GamepadMovementOrchestration(IRobotProvider robot, IGamepad gamepad) : base("Gamepad Movement", 10, false, null, OrchestratalPriorityLevel.Default)
        {
            this.robot = robot;
            this.gamepad = gamepad;

            var requirements = new List<OrchestrationValidation>
            {
                new OrchestrationValidation(RobotNotNull,"Robot is null"),
                new OrchestrationValidation(GamepadNotNull,"Gamepad is null"),
                new OrchestrationValidation(GamepadMovementEnabled,"Gamepad Movement is not enabled in the bab.config"),
                new OrchestrationValidation(RobotNotEmergencyStopped,"The robot must not be emergency stopped"),
                new OrchestrationValidation(RobotNotAtSafety,"The robot must not be at safety")
            };
            Requirements = requirements.AsReadOnly();
        }
        #endregion

        #endregion

        public override void Execute()
        {
            PrintStates oldState = robot.PrintState;
            robot.PrintState = PrintStates.Calibration;
            this.Status = OrchestratalStatus.Executing;

            // The handler is removed again in the finally block, so each run subscribes exactly
            // once for its own duration.
            gamepad.BackButtonPressed += CancelMove;

            robot.StepDescription = "Waiting for user to cancel movement.";
            try
            {
                gamepad.IsEnabled = true;
                robot.PrepareToMove();

                //Get the custom power, speed, and accel set from the calibration
                robot.PowerHigh = robot.Robot.GetAllowedPowerLowSetting();
                // Translation and rotation get separate speed and acceleration values from the
                // gamepad calibration.
                robot.Acceleration = ReadOnlyCalibration.Gamepad.RobotAcceleration;
                robot.Speed = ReadOnlyCalibration.Gamepad.RobotSpeed;
                robot.RotationAcceleration = ReadOnlyCalibration.Gamepad.RobotRotationAcceleration;
                robot.RotationSpeed = ReadOnlyCalibration.Gamepad.RobotRotationSpeed;

                //Get initial position
                SixAxisPoint sixAxisPos = robot.GetFullPositionAsSixAxisPoint(1);

                // True selects the X/Y/Z and U branch below, and false selects the V/W branch used
                // while the left shoulder is held. Each flip re-reads the robot position and
                // clears the accumulators.
                bool getPosition = true;
                // Remembers that the Up leveling ran on the previous pass, so its release is
                // handled once in the RotationalStop branch.
                bool rotating = false;

                // now, then and timeDelta are running sums of per-pass rotation deltas passed to
                // GoInLocalContinuousPath. They are cleared whenever a fresh base position is
                // read.
                double now = 0;
                double then = 0;
                double timeDelta = 0;

                // Cancellation is seen only here, so a Back press takes effect after the current
                // pass finishes.
                while (!tokenSource.IsCancellationRequested && Status == OrchestratalStatus.Executing)
                {
                    // A disconnect is thrown into the catch below, which marks the run Faulted.
                    if (!gamepad.IsConnected)
                        throw new InvalidOperationException("Gamepad disconnected");

                    #region RotationPermittingMovement
                    if (gamepad.IsUpPressed)
                    {
                        rotating = true;
                        double angle;
                        if (gamepad.IsShoulderRightPressed)
                            angle = ReadOnlyCalibration.Gamepad.RotationVWAngleHighSpeed;
                        else
                            angle = ReadOnlyCalibration.Gamepad.RotationVWAngleLowSpeed;

                        // V is driven toward 0 and W toward 180 of its own sign. For example, W =
                        // -170 gives deltaW = -180 - (-170) = -10, and W = 170 gives +10.
                        float deltaV = -sixAxisPos.UVW.V;
                        float deltaW = (sixAxisPos.UVW.W < 0) ? -180 - sixAxisPos.UVW.W : 180 - sixAxisPos.UVW.W;

                        // Caps each step at the calibrated angle while keeping its sign. With
                        // angle 5 and deltaW -10, the step becomes 5 * (10 / -10) = -5. The
                        // division runs only when the magnitude exceeds the angle, so for a
                        // non-negative angle it never divides by zero.
                        if (Math.Abs(deltaV) > angle) { deltaV = (float)angle * (Math.Abs(deltaV) / deltaV); }
                        if (Math.Abs(deltaW) > angle) { deltaW = (float)angle * (Math.Abs(deltaW) / deltaW); }

                        // Once V and W reach their targets, both deltas are 0 and no more moves
                        // are sent while Up stays held.
                        if (Math.Abs(deltaV) > 0 || Math.Abs(deltaW) > 0)
                        {
                            // The target accumulates across passes, so each pass moves at most one
                            // capped step closer.
                            sixAxisPos.UVW.V += deltaV;
                            sixAxisPos.UVW.W += deltaW;

                            // Only the XYZ part is checked against the allowed space; if it fails,
                            // the move is silently skipped.
                            if (robot.PointValidForAllowedMovementSpace(sixAxisPos.XYZ))
                                robot.GoToPointContinuousPath(sixAxisPos, 1, true);
                        }
                    }
                    #endregion
                    #region RotationalStop
                    else if (rotating) //End of rotational movement
                    {
                        rotating = false;
                        // Waits for motion to end and re-reads the actual pose, so the next input
                        // builds on where the robot stopped rather than on the commanded target.
                        robot.WaitForStop();
                        sixAxisPos = robot.GetFullPositionAsSixAxisPoint(1);
                        getPosition = true;
                        robot.StepDescription = string.Format("Waiting for user to cancel movement.\r\nNew input position {0}", sixAxisPos);
                    }
                    #endregion
                    else
                    {
                        // Acts on the edges of the left shoulder. On press, getPosition is still
                        // true, so the pose is re-read and the mode switches to V/W. On release,
                        // the pose is re-read and the mode returns to translation.
                        if (gamepad.IsShoulderLeftPressed)
                        {
                            if (getPosition)
                            {
                                sixAxisPos = robot.GetFullPositionAsSixAxisPoint(1);

                                now = 0;
                                then = 0;
                                timeDelta = 0;

                                getPosition = false;
                            }
                        }
                        else if (!getPosition)
                        {
                            sixAxisPos = robot.GetFullPositionAsSixAxisPoint(1);

                            now = 0;
                            then = 0;
                            timeDelta = 0;

                            getPosition = true;
                        }

                        if (getPosition)
                        {
                            #region NoRotationPermittingMovement
                            double distance;
                            if (gamepad.IsShoulderRightPressed)
                                distance = ReadOnlyCalibration.Gamepad.MovementDistanceHighSpeed;
                            else
                                distance = ReadOnlyCalibration.Gamepad.MovementDistanceLowSpeed;

                            double angle;
                            if (gamepad.IsShoulderRightPressed)
                                angle = ReadOnlyCalibration.Gamepad.RotationUAngleHighSpeed;
                            else
                                angle = ReadOnlyCalibration.Gamepad.RotationUAngleLowSpeed;

                            Point2d point2d = gamepad.ThumbStickLeft;
                            // Each pass adds stick deflection times the step distance. For
                            // example, stick X 0.5 with distance 2 gives deltaX = 1.0, added to
                            // the already-accumulated target.
                            float deltaX = (float)(point2d.X * distance);
                            float deltaY = (float)(point2d.Y * distance);
                            float deltaZ = (float)(gamepad.ThumbStickRight.Y * distance);

                            double rTriggerValue;
                            // On C4 robots the trigger difference is reversed, so the same trigger
                            // gives the opposite sign of deltaU.
                            if (robot.Robot.RobotType == RobotType.C4)
                                rTriggerValue = gamepad.TriggerLeft - gamepad.TriggerRight;
                            else
                                rTriggerValue = gamepad.TriggerRight - gamepad.TriggerLeft;

                            float deltaU = (float)(rTriggerValue * angle);

                            bool didMove = false;
                            // Stays true only when the triggers alone moved. Any X, Y or Z change
                            // clears it, and it is passed as the final argument of the move call.
                            bool velocity = true;

                            if (Math.Abs(deltaX) > 0)
                            {
                                didMove = true;
                                velocity = false;

                                sixAxisPos.XYZ.X += deltaX;
                            }
                            if (Math.Abs(deltaY) > 0)
                            {
                                didMove = true;
                                velocity = false;
                                sixAxisPos.XYZ.Y += deltaY;
                            }
                            if (Math.Abs(deltaZ) > 0)
                            {
                                didMove = true;
                                velocity = false;
                                sixAxisPos.XYZ.Z += deltaZ;
                            }
                            if (Math.Abs(deltaU) > 0)
                            {
                                didMove = true;
                                // U is not added to sixAxisPos. It is summed in timeDelta and
                                // passed as its own argument, so it is cleared on each re-read of
                                // the pose.
                                timeDelta += deltaU;
                            }
                            if (didMove)
                            {
                                if (robot.PointValidForAllowedMovementSpace(sixAxisPos.XYZ))
                                    robot.GoInLocalContinuousPath(sixAxisPos.XYZ, sixAxisPos.UVW.ToPoint3d(), 1, null, null, null, timeDelta, sixAxisPos.Arm, velocity);
                            }
                            else
                            {
                                // Runs on every pass with no input. It waits for a stop and
                                // re-syncs the target with the real pose, so stick offsets never
                                // pile onto a stale target.
                                robot.WaitForStop();
                                sixAxisPos = robot.GetFullPositionAsSixAxisPoint(1);
                                timeDelta = 0;

                                robot.StepDescription = string.Format("Waiting for user to cancel movement.\r\nNew input position {0}", sixAxisPos);
                            }
                            #endregion
                        }
                        else
                        {
                            #region RotationPermittingMovement
                            double angle;
                            if (gamepad.IsShoulderRightPressed)
                                angle = ReadOnlyCalibration.Gamepad.RotationVWAngleHighSpeed;
                            else
                                angle = ReadOnlyCalibration.Gamepad.RotationVWAngleLowSpeed;

                            Point2d point2d = gamepad.ThumbStickLeft;
                            // Pushing the left stick forward (positive Y) gives a negative V step,
                            // and the right stick's X drives W.
                            float deltaV = (float)(-1.0 * point2d.Y * angle);
                            float deltaW = (float)(gamepad.ThumbStickRight.X * angle);

                            bool didMove = false;

                            if (Math.Abs(deltaV) > 0)
                            {
                                didMove = true;
                                now += deltaV;
                            }
                            if (Math.Abs(deltaW) > 0)
                            {
                                didMove = true;
                                then += deltaW;
                            }
                            if (didMove)
                            {
                                // XYZ is not changed in this branch, so the check guards only
                                // against an already out-of-range base position.
                                if (robot.PointValidForAllowedMovementSpace(sixAxisPos.XYZ))
                                    robot.GoInLocalContinuousPath(sixAxisPos.XYZ, sixAxisPos.UVW.ToPoint3d(), 1, now, then, null, null, sixAxisPos.Arm, true);
                            }
                            else
                            {
                                robot.WaitForStop();
                                sixAxisPos = robot.GetFullPositionAsSixAxisPoint(1);
                                // Clearing the sums makes the next V/W input start from the
                                // freshly read pose.
                                now = 0;
                                then = 0;

                                robot.StepDescription = string.Format("Waiting for user to cancel movement.\r\nNew input position {0}", sixAxisPos);
                            }
                            #endregion
                        }
                    }
                }

                robot.StepDescription = string.Empty;
                // Restores the print state captured at the start of Execute.
                robot.PrintState = oldState;
                Status = OrchestratalStatus.Finished;
            }
            catch (Exception f)
            {
                log.Error("Gamepad movement failed. " + f.Message, f);
                robot.StepDescription = string.Empty;
                Status = OrchestratalStatus.Faulted;
                // The failure is reported to listeners as well as logged, and Status stays
                // Faulted.
                FireOnExceptionThrown(new OrchestrationException(this, "Gamepad movement failed. " + f.Message));
            }
            finally
            {
                gamepad.IsEnabled = false;
                // Removing the handler after CancelMove has already removed it is a no-op for .NET
                // events.
                gamepad.BackButtonPressed -= CancelMove;
            }
        }

        /// <summary>
        /// Runs on whichever thread raises BackButtonPressed. It only requests cancellation, and
        /// the loop in Execute stops at its next condition check.
        /// </summary>
        private void CancelMove(object sender, EventArgs e)
        {
            try
            {
                // Unsubscribing first makes further Back presses in the same run do nothing.
                gamepad.BackButtonPressed -= CancelMove;
                tokenSource.Cancel();
            }
            catch (Exception f)
            {
                // A failure to cancel is logged and swallowed, so the event source never sees the
                // exception.
                log.Error("Failed to cancel gamepad movement.", f);
            }
        }

        #region Orchestration validation

        private bool RobotNotNull()
        {
            return robot != null;
        }

        private bool GamepadNotNull()
        {
            return gamepad != null;
        }

        private bool GamepadMovementEnabled()
        {
            // Reads the global gamepad calibration flag, not a property of the gamepad instance.
            return ReadOnlyCalibration.Gamepad.IsEnabled;
        }

        private bool RobotNotEmergencyStopped()
        {
            return !robot.IsEmergencyStopped;
        }

        private bool RobotNotAtSafety()
        {
            return !robot.IsSafetyOn;
        }

        #endregion
    }
}
