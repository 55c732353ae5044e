/*
 * Brings the robot back to its safety position from the storage-bay side, and refuses to start
 * when the robot is somewhere a direct move could collide. MoveToSafety checks the position
 * against the cage, the bay boundaries, the stations and three optional controllers. It then uses
 * GetNearestStorageBay to choose an exit path: optional preparation, a lift at the tip detector, a
 * straight move out to the bay's outside point, a detour through the third bay's outside point for
 * bays 3 and 4, and finally the robot's own MoveToSafety. Execute turns any failure into a Faulted
 * status, an event and an orchestration exception.
 */
using System;
using System.Linq;
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.BioStorageBotController;
using BioAssemblyBot.Core.GantryController;
using BioAssemblyBot.Core.ImagerController;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Provider;

namespace BioAssemblyBot.Core.Orchestration.Movement._400
{
    public class MoveToSafetyRightSide400Orchestration : MoveRightSide400Orchestration
    {
        /// <summary>
        /// Used only in Execute, to report a failure as an anomaly event.
        /// </summary>
        private readonly IEventSender eventSender;
        /// <summary>
        /// The field names differ from the constructor flags. moveToStorage holds
        /// doFinalMoveToSafetyPosition, fastDepiture holds pointToPointAllowed, performTransitMove
        /// holds zMovementAlwaysFirst, and performSafetyBufferOffset holds requirePrepareToMove.
        /// </summary>
        private readonly bool moveToStorage;
        private readonly bool fastDepiture;
        private readonly bool performTransitMove;
        private readonly bool performSafetyBufferOffset;
        /// <summary>
        /// Each controller is optional. A null controller skips its ShouldStopMoveToHome check.
        /// </summary>
        private readonly IBioStorageBotController _bioStorageBotController;
        private readonly IGantryController _gantryController;
        private readonly IImagerController _imagerController;

        /// <summary>
        /// The factory's flags, in order: prepare the robot before it leaves the bay, make the
        /// final move to safety, and the two flags handed to the robot's MoveToSafety
        /// (point-to-point allowed, Z movement always first).
        /// </summary>
        public MoveToSafetyRightSide400Orchestration(IRobotProvider robot, IEventSender eventSender, IPhysicalProvider physicalProvider,
            IBioStorageBotController bioStorageBotController, IGantryController gantryController, IImagerController imagerController,
            bool requirePrepareToMove = true, bool doFinalMoveToSafetyPosition = true, bool pointToPointAllowed = true, bool zMovementAlwaysFirst = true)
            : base(robot, nameof(MoveToSafetyRightSide400Orchestration), physicalProvider)
        {
            this.eventSender = eventSender;
            _bioStorageBotController = bioStorageBotController;
            _gantryController = gantryController;
            _imagerController = imagerController;
            performSafetyBufferOffset = requirePrepareToMove;
            moveToStorage = doFinalMoveToSafetyPosition;
            fastDepiture = pointToPointAllowed;
            performTransitMove = zMovementAlwaysFirst;
        }

        /// <summary>
        /// Exceptions are not rethrown. A failure sets Faulted, sends the message as an anomaly
        /// event and raises it through FireOnExceptionThrown, so callers must watch Status or that
        /// event. StepDescription is cleared only on success.
        /// </summary>
        public override void Execute()
        {
            this.Status = OrchestratalStatus.Executing;
            try
            {
                MoveToSafety();
                this.Robot.StepDescription = string.Empty;
                Log.Info("MoveToSafe complete");
                this.Status = OrchestratalStatus.Finished;
            }
            catch (Exception ex)
            {
                this.Status = OrchestratalStatus.Faulted;
                eventSender.SendEvent(ex.Message, BabEvent.SeverityLevel.Anomaly);

                FireOnExceptionThrown(new OrchestrationException(this, "An error occurred while moving to safety. " + ex.Message));
            }
        }

        private void MoveToSafety()
        {
            // One snapshot of the full position serves every containment check below. The later
            // moves read Robot.Position again.
            var position = new SixAxisPoint(this.Robot.GetFullPosition());

            // The checks run in order and the first match throws, so a robot in several zones
            // reports only the first. Each check logs the coordinates at Info level and throws a
            // shorter message meant for the operator.
            if (this.PhysicalProvider.Cage.IsInsideStorageBayEngagementBoundaries(position.XYZ))
            {
                var exceptionP = $"robot is in a storage bay.  X: {position.XYZ.X}, Y: {position.XYZ.Y}, Z: {position.XYZ.Z}.{Environment.NewLine}{Environment.NewLine}";
                Log.Info(exceptionP);
                exceptionP = $"Move to safety failed to begin move." + Environment.NewLine +
                             $"The robot is inside the storage bay boundaries." + Environment.NewLine + Environment.NewLine +
                             $"Please close the bot and restart it. Make sure the tool homing dyes are not in the way before moving to safety.";

                throw new Exception(exceptionP);
            }

            // The condition is inverted here: being outside the cage is what fails.
            if (!this.PhysicalProvider.Cage.IsInsideCageBoundaries(position.XYZ))
            {
                var exceptionP = $"robot is in not in cage.  X: {position.XYZ.X}, Y: {position.XYZ.Y}, Z: {position.XYZ.Z}.{Environment.NewLine}{Environment.NewLine}";
                Log.Info(exceptionP);
                exceptionP = $"Move to safety failed to begin move." + Environment.NewLine +
                             $"The robot is outside the cage boundaries." + Environment.NewLine + Environment.NewLine +
                             $"Please close the bot and restart it. Make sure the tool homing dyes are not in the way before moving to safety.";

                throw new Exception(exceptionP);
            }

            // The light tower and the tip detector may be absent. An absent one counts as not
            // containing the robot.
            var lightTower = false;
            if (this.PhysicalProvider.LightTower != null)
            {
                lightTower = this.PhysicalProvider.LightTower.Contains(position.XYZ);
            }

            // Any station of each kind that contains the point counts. An empty list gives false.
            var mediaStation = this.PhysicalProvider.MediaStations.Any(station => station.Contains(position.XYZ));
            var washStation = this.PhysicalProvider.WashStations.Any(station => station.Contains(position.XYZ));
            var wasteStation = this.PhysicalProvider.WasteStations.Any(station => station.Contains(position.XYZ));

            // Unlike the other zones, being at the tip detector does not stop the move. It only
            // adds a lift before the robot leaves.
            var tipDetection = false;
            if (this.PhysicalProvider.VisionTipDetector != null)
            {
                tipDetection = this.PhysicalProvider.VisionTipDetector.Contains(position.XYZ);
            }

            if (lightTower)
            {
                var exception = $"Move to safety failed to begin move." + Environment.NewLine +
                                $"The robot is inside of the light tower.  X: {position.XYZ.X}, Y: {position.XYZ.Y}, Z: {position.XYZ.Z}.{Environment.NewLine}{Environment.NewLine}" +
                                $"Please close the bot and restart it. Make sure the tool homing dyes are not in the way before moving to safety.";
                Log.Info(exception);
                exception = $"Move to safety failed to begin move." + Environment.NewLine +
                             $"The robot is inside of the light tower." + Environment.NewLine + Environment.NewLine +
                             $"Please close the bot and restart it. Make sure the tool homing dyes are not in the way before moving to safety.";

                throw new Exception(exception);
            }

            if (mediaStation)
            {
                var exceptionM =
                    $"robot is in a media station.  X: {position.XYZ.X}, Y: {position.XYZ.Y}, Z: {position.XYZ.Z}.{Environment.NewLine}{Environment.NewLine}";
                Log.Info(exceptionM);
                exceptionM = $"Move to safety failed to begin move." + Environment.NewLine +
                             $"The robot is inside a station type." + Environment.NewLine + Environment.NewLine +
                             $"Please close the bot and restart it. Make sure the tool homing dyes are not in the way before moving to safety.";

                throw new Exception(exceptionM);
            }

            if (washStation)
            {
                var exceptionW =
                    $"robot is in a wash station.  X: {position.XYZ.X}, Y: {position.XYZ.Y}, Z: {position.XYZ.Z}.{Environment.NewLine}{Environment.NewLine}";
                Log.Info(exceptionW);
                exceptionW = $"Move to safety failed to begin move." + Environment.NewLine +
                             $"The robot is inside a station type." + Environment.NewLine + Environment.NewLine +
                             $"Please close the bot and restart it. Make sure the tool homing dyes are not in the way before moving to safety.";

                throw new Exception(exceptionW);
            }

            if (wasteStation)
            {
                var exceptionW = $"robot is in a waste station.  X: {position.XYZ.X}, Y: {position.XYZ.Y}, Z: {position.XYZ.Z}.{Environment.NewLine}{Environment.NewLine}";
                Log.Info(exceptionW);
                exceptionW = $"Move to safety failed to begin move." + Environment.NewLine +
                             $"The robot is inside a station type." + Environment.NewLine + Environment.NewLine +
                             $"Please close the bot and restart it. Make sure the tool homing dyes are not in the way before moving to safety.";

                throw new Exception(exceptionW);
            }

            // Each controller decides for itself whether a move home must stop. The == true test
            // lets a null controller or a false answer pass.
            if (_bioStorageBotController?.ShouldStopMoveToHome() == true)
            {
                var exceptionW = $"robot is in BioStorageBot.  X: {position.XYZ.X}, Y: {position.XYZ.Y}, Z: {position.XYZ.Z}.{Environment.NewLine}{Environment.NewLine}";
                Log.Info(exceptionW);
                exceptionW = $"Move to safety failed to begin move." + Environment.NewLine +
                             $"The robot is inside BioStorageBot when the orchestrator was started." + Environment.NewLine + Environment.NewLine +
                             $"Please close the bot and restart it. Make sure the tool homing dyes are not in the way before moving to safety.";

                throw new Exception(exceptionW);
            }

            if (_gantryController?.ShouldStopMoveToHome() == true)
            {
                var exceptionW = $"robot is in Gantry Controller.  X: {position.XYZ.X}, Y: {position.XYZ.Y}, Z: {position.XYZ.Z}.{Environment.NewLine}{Environment.NewLine}";
                Log.Info(exceptionW);
                exceptionW = $"Move to safety failed to begin move." + Environment.NewLine +
                             $"The robot is inside Gantry Controller when the orchestrator was started." + Environment.NewLine + Environment.NewLine +
                             $"Please close the bot and restart it. Make sure the tool homing dyes are not in the way before moving to safety.";

                throw new Exception(exceptionW);
            }

            if (_imagerController?.ShouldStopMoveToHome() == true)
            {
                var exceptionW = $"robot is in Imager Controller.  X: {position.XYZ.X}, Y: {position.XYZ.Y}, Z: {position.XYZ.Z}.{Environment.NewLine}{Environment.NewLine}";
                Log.Info(exceptionW);
                exceptionW = $"Move to safety failed to begin move." + Environment.NewLine +
                             $"The robot is inside Imager Controller when the orchestrator was started." + Environment.NewLine + Environment.NewLine +
                             $"Please close the bot and restart it. Make sure the tool homing dyes are not in the way before moving to safety.";

                throw new Exception(exceptionW);
            }

            // Throws when the robot's safety point is unset. With no bay minimums set, it also
            // throws when the robot's Y lies between the first and fifth bay lanes.
            var nearestBay = GetNearestStorageBay();
            if (nearestBay == null)
            {
                throw new Exception("Failed to get the nearest storage bay.");
            }

            // A bay numbered outside 0 to 4 skips every move, and Execute still reports Finished.
            if (nearestBay.Number >= 0 && nearestBay.Number <= 4)
            {
                // we need to move to TransitPoint before hitting this to avoid pippetter collisions iD 13042
                if (this.performSafetyBufferOffset)
                {
                    // Runs before any movement out of the bay, and only when the prepare flag is
                    // set.
                    this.Robot.PrepareToMove();
                }

                // The travel height always comes from the bay numbered 2, whichever bay the robot
                // is nearest.
                var outsideStorageBayWithHeightPoints = GetOutsideStorageBayWithOrientationPoint(ThirdBay);

                if (tipDetection)
                {
                    var robotPos = Robot.Position;
                    // Lifts straight up at the current X and Y to the travel height, and only when
                    // the robot is below it. A robot already higher keeps its Z here.
                    if (robotPos.Z < outsideStorageBayWithHeightPoints.outsideStorageBayWithZHeightPoint.Z)
                    {
                        if (!Robot.LinearMoveInLocal(robotPos.X, robotPos.Y, outsideStorageBayWithHeightPoints.outsideStorageBayWithZHeightPoint.Z, arm: Robot.DefaultArm))
                        {
                            throw new Exception("Failed to move up before tip detector");
                        }
                    }
                }

                // move outside the bay linearly in the ZAxis
                if (Robot.Position.X >= nearestBay.DistanceOutsidePoint.X)
                {
                    // This step runs only when X is at or beyond the bay's outside X. For example,
                    // with the outside X at 300, a robot at X 420 moves to (300, outside Y, travel
                    // Z), while at X 250 this step is skipped and the robot stays where it is.
                    if (!Robot.LinearMoveInLocal(nearestBay.DistanceOutsidePoint.X, nearestBay.DistanceOutsidePoint.Y, outsideStorageBayWithHeightPoints.outsideStorageBayWithZHeightPoint.Z, arm: Robot.DefaultArm))
                    {
                        throw new Exception("failed to linear move outside the bay instead of moving to safety");
                    }
                }

                // Bays 0 to 2 need no further step. Bays 3 and 4 also move to the outside point of
                // the bay numbered 2, at the same height.
                switch (nearestBay.Number)
                {
                    case 0:
                    case 1:
                    case 2:
                        break;
                    case 3:
                    case 4:
                        if (!Robot.LinearMoveInLocal(ThirdBay.DistanceOutsidePoint.X, ThirdBay.DistanceOutsidePoint.Y, outsideStorageBayWithHeightPoints.outsideStorageBayWithZHeightPoint.Z, arm: Robot.DefaultArm))
                        {
                            throw new Exception("Failed to linear move outside the bay instead of moving to safety for storage bays 3 and 4");
                        }
                        break;
                    default:
                        throw new NotImplementedException($"Storage Bay {nearestBay.Number + 1} is not yet implemented.");
                }

                // main safety point move
                if (moveToStorage && !Robot.MoveToSafety(fastDepiture, performTransitMove))
                {
                    // Thrown only when the final move is enabled and the robot's MoveToSafety,
                    // given the point-to-point and Z-first flags, reports failure. With the final
                    // move disabled, the robot ends at the outside point.
                    throw new Exception("Failed to move to safety");
                }
            }
        }
    }
}
