/*
 * Brings the robot from wherever it stopped back to the right-side safety pose, routing through a
 * nearby storage bay's outside points. Execute runs the guards in MoveToSafetyFromCurrentPosition
 * first. It refuses to move when the pose is inside a storage bay engagement zone, is outside the
 * cage, or any controller asks to stop. A refusal sets Faulted and sends an Anomaly event without
 * throwing. Otherwise the nearest bay's number picks one of two paths, and any motion that reports
 * failure throws. The rollback subclasses first move above a bay, then call Execute to finish
 * here.
 */
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Physical;
using System;
using static BioAssemblyBot.Core.Orchestration.Components.Orchestration;
using BioAssemblyBot.Core.Provider;

namespace BioAssemblyBot.Core.Orchestration.Movement._200
{
    public partial class MoveToSafetyRightSide200Orchestration : MoveRightSide200Orchestration
    {
        /// <summary>
        /// Each of the three controllers may be null; MoveToSafetyFromCurrentPosition then skips
        /// that controller's stop check because of the null-conditional call.
        /// </summary>
        private readonly BioStorageBotController.IBioStorageBotController _bioStorageBotController;
        private readonly GantryController.IGantryController _gantryController;
        private readonly ImagerController.IImagerController _imagerController;

        /// <summary>
        /// Protected accessors so subclasses can reach the controllers passed to this constructor.
        /// </summary>
        protected BioStorageBotController.IBioStorageBotController BioStorageBotController => _bioStorageBotController;
        protected GantryController.IGantryController GantryController => _gantryController;
        protected ImagerController.IImagerController ImagerController => _imagerController;

        private bool ShouldStopMoveToHome { get; set; } = false;
        private bool TraceFailedMoveToHome { get; set; } = false;
        /// <summary>
        /// When true, both bay paths call Robot.PrepareToMove before their first motion.
        /// </summary>
        private readonly bool _setPrepareToMove;
        /// <summary>
        /// When false, the bays 1–4 path ends at FrontCenterPoint and the bay 0 path ends at or
        /// before the first bay outside point; the robot does not go on to Safety.
        /// </summary>
        private readonly bool _moveToFinalPoint;
        /// <summary>
        /// Receives the Anomaly event for each refused move so the user can choose Retry or Ignore.
        /// </summary>
        private readonly IEventSender _eventSender;

        /// <summary>
        /// The name passed to the base is always this class's name, also for subclasses. Both flags
        /// default to true, which is also what the rollback subclasses pass.
        /// </summary>
        public MoveToSafetyRightSide200Orchestration(IRobotProvider robot, IEventSender eventSender, IPhysicalProvider physicalProvider,
            BioStorageBotController.IBioStorageBotController bioStorageBotController, GantryController.IGantryController gantryController,
            ImagerController.IImagerController imagerController, bool requirePrepareToMove = true, bool doFinalMoveToSafetyPosition = true)
            : base(robot, nameof(MoveToSafetyRightSide200Orchestration), physicalProvider)
        {
            _eventSender = eventSender;
            _bioStorageBotController = bioStorageBotController;
            _gantryController = gantryController;
            _imagerController = imagerController;
            _setPrepareToMove = requirePrepareToMove;
            _moveToFinalPoint = doFinalMoveToSafetyPosition;
        }

        /// <summary>
        /// Status is set to Finished only when MoveToSafetyFromCurrentPosition did not set
        /// Faulted, so a refused move stays Faulted here.
        /// </summary>
        public override void Execute()
        {
            // Exceptions thrown by the motion steps are not caught here, so they reach the caller
            // with Status still Executing.
            this.Status = OrchestratalStatus.Executing;
            MoveToSafetyFromCurrentPosition();
            if (this.Status != OrchestratalStatus.Faulted)
                this.Status = OrchestratalStatus.Finished;
        }

        private void MoveToSafetyFromCurrentPosition()
        {
            // The pose is read once for all guard checks and for the coordinates written into the
            // messages.
            var currentPosition = new SixAxisPoint(Robot.GetFullPosition());

            // The guards run in this order and the first one that matches decides the message. A
            // pose inside a bay engagement zone is reported as that, even if it also fails a later
            // check.
            if (PhysicalProvider.Cage.IsInsideStorageBayEngagementBoundaries(currentPosition.XYZ))
            {
                var msg = $"{Environment.NewLine}Home robot(1) failed, so current location is inside storage bay engagement boundaries: " +
                    $"{currentPosition.XYZ.X},{currentPosition.XYZ.Y},{currentPosition.XYZ.Z}{Environment.NewLine}{Environment.NewLine}";
                Log.Info(msg);
                // The log line above and this user message differ. Only this text, with its
                // Retry/Ignore instructions, goes to the event sender.
                msg = $"FAILED ROBOT MOVETOHOME :/{Environment.NewLine}" +
                      $"Current location is inside storage bay engagement boundaries...{Environment.NewLine}{Environment.NewLine}" +
                      "Click Retry to re-run the orchestration. Change the orchestration settings if required. Click Ignore to continue executing this sequence.";

                // Faulted is set before returning so Execute keeps it instead of overwriting it
                // with Finished.
                this.Status = OrchestratalStatus.Faulted;
                _eventSender.SendEvent(msg, BabEvent.SeverityLevel.Anomaly, null, null);
                return;
            }

            if (!PhysicalProvider.Cage.IsInsideCageBoundaries(currentPosition.XYZ))
            {
                var msg = $"{Environment.NewLine}Home robot(1) failed, so current location is outside cage boundaries: " +
                    $"{currentPosition.XYZ.X},{currentPosition.XYZ.Y},{currentPosition.XYZ.Z}{Environment.NewLine}{Environment.NewLine}";
                Log.Info(msg);
                msg = $"FAILED ROBOT MOVETOHOME :/{Environment.NewLine}" +
                      $"Current location is outside cage boundaries...{Environment.NewLine}{Environment.NewLine}" +
                      "Click Retry to re-run the orchestration. Change the orchestration settings if required. Click Ignore to continue executing this sequence.";

                this.Status = OrchestratalStatus.Faulted;
                _eventSender.SendEvent(msg, BabEvent.SeverityLevel.Anomaly, null, null);
                return;
            }

            // The comparison with true lets a null controller, or one that returns false, pass on
            // to the next check.
            if (_bioStorageBotController?.ShouldStopMoveToHome() == true)
            {
                var msg = $"{Environment.NewLine}Home robot(1) failed, so set BioStorageBotController.ShouldStopMoveToHome = true: " +
                    $"{currentPosition.XYZ.X},{currentPosition.XYZ.Y},{currentPosition.XYZ.Z}{Environment.NewLine}{Environment.NewLine}";
                Log.Info(msg);
                msg = $"FAILED ROBOT MOVETOHOME :/{Environment.NewLine}" +
                      $"BioStorageBotController.ShouldStopMoveToHome = true...{Environment.NewLine}{Environment.NewLine}" +
                      "Click Retry to re-run the orchestration. Change the orchestration settings if required. Click Ignore to continue executing this sequence.";

                this.Status = OrchestratalStatus.Faulted;
                _eventSender.SendEvent(msg, BabEvent.SeverityLevel.Anomaly, null, null);
                return;
            }

            if (_gantryController?.ShouldStopMoveToHome() == true)
            {
                var msg = $"{Environment.NewLine}Home robot(1) failed, so set GantryController.ShouldStopMoveToHome = true: " +
                    $"{currentPosition.XYZ.X},{currentPosition.XYZ.Y},{currentPosition.XYZ.Z}{Environment.NewLine}{Environment.NewLine}";
                Log.Info(msg);
                msg = $"FAILED ROBOT MOVETOHOME :/{Environment.NewLine}" +
                      $"GantryController.ShouldStopMoveToHome = true...{Environment.NewLine}{Environment.NewLine}" +
                      "Click Retry to re-run the orchestration. Change the orchestration settings if required. Click Ignore to continue executing this sequence.";

                this.Status = OrchestratalStatus.Faulted;
                _eventSender.SendEvent(msg, BabEvent.SeverityLevel.Anomaly, null, null);
                return;
            }

            if (_imagerController?.ShouldStopMoveToHome() == true)
            {
                var msg = $"{Environment.NewLine}Home robot(1) failed, so set ImagerController.ShouldStopMoveToHome = true: " +
                    $"{currentPosition.XYZ.X},{currentPosition.XYZ.Y},{currentPosition.XYZ.Z}{Environment.NewLine}{Environment.NewLine}";
                Log.Info(msg);
                msg = $"FAILED ROBOT MOVETOHOME :/{Environment.NewLine}" +
                      $"ImagerController.ShouldStopMoveToHome = true...{Environment.NewLine}{Environment.NewLine}" +
                      "Click Retry to re-run the orchestration. Change the orchestration settings if required. Click Ignore to continue executing this sequence.";

                this.Status = OrchestratalStatus.Faulted;
                _eventSender.SendEvent(msg, BabEvent.SeverityLevel.Anomaly, null, null);
                return;
            }

            // A null result cannot be routed and throws, unlike the guard refusals above, which
            // only set Faulted.
            var nearestBay = GetNearestStorageBay();

            if (nearestBay == null)
            {
                throw new Exception($"FAILED ROBOT SafetyPosition :/{Environment.NewLine}{Environment.NewLine}" +
                                    "There is no nearest storage bay.");
            }

            // Bay numbers 1–4 take the front-wall route; number 0 takes the branch below; any
            // other number throws NotSupportedException.
            if (nearestBay.Number >= 1 && nearestBay.Number <= 4)
            {
                // The pose is read again after PrepareToMove so that the Z test below uses the
                // pose at that moment.
                if (_setPrepareToMove) Robot.PrepareToMove();

                var fullStart = new SixAxisPoint(Robot.GetFullPosition());

                // Linear move back to cage (Z)
                if (fullStart.XYZ.Z < Safety.XYZ.Z)
                {
                    // This copies the start pose and raises only Z. A continuous-path move then
                    // lifts straight up and keeps XY and orientation. For example, start Z 120
                    // with Safety Z 200 gives stage1 Z 200; a start at or above Safety Z skips the
                    // lift.
                    var stage1 = new SixAxisPoint(fullStart);
                    stage1.XYZ.Z = Safety.XYZ.Z;
                    Robot.MoveToPointContinuousPath(stage1);
                }

                // Power and the low bay speed and acceleration are set only after the Z lift, so
                // the lift runs with whatever settings were already active.
                Robot.PowerHigh = Robot.Robot.GetAllowedPowerHighSetting();
                Robot.Speed = ReadOnlyCalibration.StorageBays.LowSpeed;
                // In the next test, && binds tighter than ||. It reads as (bay 1–2 and X beyond
                // the bay's outside X) or bay 3–4. For example, bay 2 at X 350 with outside X 300
                // moves to the outside point at Safety Z, while X 250 skips that move.
                Robot.Acceleration = ReadOnlyCalibration.StorageBays.LowAcceleration;

                // Linear move to bay outside point (XY)
                if (nearestBay.Number >= 1 && nearestBay.Number <= 2 && fullStart.XYZ.X > nearestBay.DistanceOutsidePoint.X ||
                    nearestBay.Number >= 3 && nearestBay.Number <= 4)
                {
                    // Near the front cage wall, but within the cage X boundardies
                    if (!Robot.LinearMoveInLocal(nearestBay.DistanceOutsidePoint.X, nearestBay.DistanceOutsidePoint.Y, Safety.XYZ.Z))
                        throw new Exception($"FAILED MOVE ROBOT TO SAFETY :/{Environment.NewLine}{Environment.NewLine}" +
                                            "Could not move to outside point in X-Y");
                }

                // Special case for third bay outer point to clear pipette
                switch (nearestBay.Number)
                {
                    // Bays 1 and 2 go straight on to the front-of-cage move.
                    case 1:
                    case 2:
                        break;
                    // Bays 3 and 4 both pass through ThirdBay's outside point at Safety Z before
                    // heading to the front of the cage.
                    case 3:
                    case 4:
                        if (!Robot.LinearMoveInLocal(
                                ThirdBay.DistanceOutsidePoint.X,
                                ThirdBay.DistanceOutsidePoint.Y,
                                Safety.XYZ.Z
                            ))
                            throw new Exception($"FAILED MOVE ROBOT TO SAFETY :/{Environment.NewLine}{Environment.NewLine}" +
                                                "Could not move to ThirdBay outside point in X-Y");
                        break;
                    default:
                        throw new NotImplementedException($"Storage Bay {nearestBay.Number + 1} in MoveToSafetyRightSide200Orchestration isn't implemented");
                }

                // Linear move to front of cage
                if (!Robot.LinearMoveInLocal(
                        FrontCenterPoint.XYZ.X,
                        FrontCenterPoint.XYZ.Y,
                        FrontCenterPoint.XYZ.Z
                    ))
                    throw new Exception($"FAILED MOVE ROBOT TO SAFETY :/{Environment.NewLine}{Environment.NewLine}" +
                                        "Could not move to front of cage");

                // The robot is now at FrontCenterPoint with its previous orientation; the steps
                // below turn it and move it to Safety.
                if (_moveToFinalPoint)
                {
                    // XYZ stays at FrontCenterPoint while the orientation changes to Safety's UVW,
                    // so the final linear move only has to translate.
                    if (!Robot.GoInLocal(FrontCenterPoint.XYZ, Safety.UVW.ToPoint3d(), power: true))
                        throw new Exception($"FAILED MOVE ROBOT TO SAFETY :/{Environment.NewLine}{Environment.NewLine}" +
                                            $"Could not move to storage bay {nearestBay.Number + 1} outside point");

                    // Fix UVW ending rotation to align cartesian axes to robot axes
                    if (!Robot.LinearMoveInLocal(
                            Safety.XYZ.X,
                            Safety.XYZ.Y,
                            Safety.XYZ.Z,
                            Safety.UVW.U,
                            Safety.UVW.V,
                            Safety.UVW.W
                        ))
                        throw new Exception($"FAILED MOVE ROBOT TO SAFETY :/{Environment.NewLine}{Environment.NewLine}" +
                                            $"Could not linear move to home point");
                }
            }
            else if (nearestBay.Number == 0)
            {
                // Unlike bays 1–4, this path has no Z lift before power and speed are set; Z is
                // raised later, and only when a final move is requested.
                if (_setPrepareToMove) Robot.PrepareToMove();

                Robot.PowerHigh = Robot.Robot.GetAllowedPowerHighSetting();
                Robot.Speed = ReadOnlyCalibration.StorageBays.LowSpeed;
                // The next test short-circuits: a robot whose X is below the first bay's outside X
                // makes no move there. At or beyond it, the robot moves linearly to that outside
                // point at Safety Z, and a failure throws.
                Robot.Acceleration = ReadOnlyCalibration.StorageBays.LowAcceleration;

                // Linear move to the first bay outside point when the robot is beyond it in X
                if (Robot.Position.X >= FirstBay.DistanceOutsidePoint.X &&
                    !Robot.LinearMoveInLocal(
                        FirstBay.DistanceOutsidePoint.X,
                        FirstBay.DistanceOutsidePoint.Y,
                        Safety.XYZ.Z
                    ))
                    throw new Exception($"FAILED MOVE ROBOT TO SAFETY :/{Environment.NewLine}{Environment.NewLine}" +
                                        "Could not move to storage bay 1 outside point with robot's X position >= bay engagement max X");

                // When false, the robot stays where the previous step left it.
                if (_moveToFinalPoint)
                {
                    // The pose is read again because the conditional move above may have changed
                    // it.
                    var currentFullPosition = Robot.GetFullPositionAsSixAxisPoint();

                    // Linear move up to safety height (Z)
                    if (currentFullPosition.XYZ.Z < Safety.XYZ.Z &&
                        !Robot.LinearMoveInLocal(
                            currentFullPosition.XYZ.X,
                            currentFullPosition.XYZ.Y,
                            Safety.XYZ.Z,
                            currentFullPosition.UVW.U,
                            currentFullPosition.UVW.V,
                            currentFullPosition.UVW.W
                        ))
                        throw new Exception($"FAILED MOVE ROBOT TO SAFETY :/{Environment.NewLine}{Environment.NewLine}" +
                                            "Could not linear move up to safety height");

                    // This reaches Safety X and Safety orientation while keeping the first bay's
                    // outside Y. The last move then only changes Y to reach Safety.
                    if (!Robot.LinearMoveInLocal(
                            Safety.XYZ.X,
                            FirstBay.DistanceOutsidePoint.Y,
                            Safety.XYZ.Z,
                            Safety.UVW.U,
                            Safety.UVW.V,
                            Safety.UVW.W
                        ))
                        throw new Exception($"FAILED MOVE ROBOT TO SAFETY :/{Environment.NewLine}{Environment.NewLine}" +
                                            "Could not move to front of cage");

                    if (!Robot.LinearMoveInLocal(
                            Safety.XYZ.X,
                            Safety.XYZ.Y,
                            Safety.XYZ.Z,
                            Safety.UVW.U,
                            Safety.UVW.V,
                            Safety.UVW.W
                        ))
                        throw new Exception($"FAILED MOVE ROBOT TO SAFETY :/{Environment.NewLine}{Environment.NewLine}" +
                                            $"Could not linear move to home point");
                }
            }
            else
            {
                // Covers any bay number other than 0–4, for example negative numbers or numbers
                // from 5 up.
                throw new NotSupportedException($"FAILED MOVE ROBOT TO SAFETY :/{Environment.NewLine}{Environment.NewLine}" +
                                            $"MoveToSafetyRightSide200Orchestration: bay.Number = {nearestBay.Number} isn't supported");
            }
        }
    }
}
