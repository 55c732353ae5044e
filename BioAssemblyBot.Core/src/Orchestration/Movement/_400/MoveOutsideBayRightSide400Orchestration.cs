/*
 * Moves the robot out to the front of a given storage bay at a safe travel height. Execute first
 * finds the bay nearest the robot, and moves only when that bay is numbered 0 to 4. It takes the
 * travel height from the base class's outside-point helper. For bays 0 to 2 the robot rotates to
 * the bay's orientation and moves in a straight line to the bay's outside point. Bays 3 and 4 are
 * reached through the outside point of ThirdBay first.
 */
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Provider;
using System;
using System.Linq;

namespace BioAssemblyBot.Core.Orchestration.Movement._400
{
    public class MoveOutsideBayRightSide400Orchestration : MoveRightSide400Orchestration
    {
        /// <summary>
        /// The bay to move outside of. It is set once by the constructor and supplies the target
        /// orientation and outside point for every move.
        /// </summary>
        private readonly StorageBay storageBay;

        public MoveOutsideBayRightSide400Orchestration(IRobotProvider robot, IPhysicalProvider physicalProvider,
            StorageBay bay) : base(robot, "MoveOutsideBayRightSideOrchestration", physicalProvider)
        {
            this.storageBay = bay;
        }

        /// <summary>
        /// A failed robot move throws out of Execute and leaves Status at Executing. Status becomes
        /// Finished even when no move was made.
        /// </summary>
        public override void Execute()
        {
            Status = OrchestratalStatus.Executing;
            StorageBay nearestStorageBay = null;

            var robotPosition = Robot.Position;
            // order the bays by distance
            var nearestBays = this.PhysicalProvider.StorageBays.Where(u => u.MinimumsArePointsSet).ToList();
            // Only bays with their minimum points set are ranked. The nearest is the one whose
            // Minimums are the shortest total distance from the robot, so when no bay qualifies
            // nothing moves.
            if (nearestBays.Any())
            {
                nearestStorageBay = nearestBays.OrderBy(u => u.Minimums.GetTotalDistanceMm(robotPosition)).FirstOrDefault();
            }

            // The nearest bay only decides whether the path runs. The moves below target
            // storageBay, the bay given to the constructor, which can be a different bay.
            if (nearestStorageBay != null && nearestStorageBay.Number >= 0 && nearestStorageBay.Number <= 4)
            {

                // Only the Z of the outside point is used below, as the travel height for every
                // move.
                var pts = GetOutsideStorageBayWithOrientationPoint(storageBay);

                var tool = PhysicalProvider.Robot.CurrentTool();
                // With this tool the robot first changes height at its current X, Y and
                // orientation, before any rotation.
                if (tool?.ToolType == ToolType.AmbientMechanicalDispense)
                {
                    SixAxisPoint transitSixAxisPoint = new SixAxisPoint(Robot.GetFullPosition());
                    transitSixAxisPoint.XYZ.Z = pts.outsideStorageBayWithZHeightPoint.Z;

                    if (!Robot.MoveInLocal(transitSixAxisPoint.XYZ, transitSixAxisPoint.UVW.ToPoint3d(),
                        arm: Robot.DefaultArm))
                    {
                        throw new Exception("Failed to transit out using 400 movement orchestration.");
                    }
                }

                // Bay numbers are zero-based, so the messages add 1. A number outside 0 to 4
                // matches no case, and no move is made.
                switch (storageBay.Number)
                {
                    case 0:
                    case 1:
                    case 2:
                        // Rotate in place to the bay's orientation, then move in a straight line
                        // to its outside X and Y at the travel height.
                        if (!Robot.GoInLocal(Robot.Position, storageBay.Position.UVW.ToPoint3d(), arm: Robot.DefaultArm))
                        {
                            throw new Exception("Failed to go outside bay between first bay and second bay");
                        }

                        if (!Robot.LinearMoveInLocal(storageBay.DistanceOutsidePoint.X, storageBay.DistanceOutsidePoint.Y, pts.outsideStorageBayWithZHeightPoint.Z, storageBay.Position.UVW.U,
                            storageBay.Position.UVW.V, storageBay.Position.UVW.W, arm: Robot.DefaultArm))
                        {
                            throw new Exception("Failed to linear move outside bay between first bay and second bay");
                        }
                        break;
                    case 3:
                    case 4:
                        // Bays 3 and 4 are reached through the outside point of the bay numbered
                        // 2. The robot rotates to that bay's orientation and moves linearly there,
                        // then moves linearly on to the target bay's outside point with the target
                        // bay's orientation.
                        if (!Robot.GoInLocal(Robot.Position, ThirdBay.Position.UVW.ToPoint3d(), arm: Robot.DefaultArm))
                        {
                            throw new Exception($"Failed to go outside bay between third bay and {storageBay.Number + 1}");
                        }

                        if (!Robot.LinearMoveInLocal(ThirdBay.DistanceOutsidePoint.X, ThirdBay.DistanceOutsidePoint.Y, pts.outsideStorageBayWithZHeightPoint.Z, ThirdBay.Position.UVW.U,
                            ThirdBay.Position.UVW.V, ThirdBay.Position.UVW.W, arm: Robot.DefaultArm))
                        {
                            throw new Exception($"Failed to linear move outside bay between third bay and {storageBay.Number + 1}");
                        }
                        if (!Robot.LinearMoveInLocal(storageBay.DistanceOutsidePoint.X, storageBay.DistanceOutsidePoint.Y, pts.outsideStorageBayWithZHeightPoint.Z, storageBay.Position.UVW.U,
                        storageBay.Position.UVW.V, storageBay.Position.UVW.W, arm: Robot.DefaultArm))
                        {
                            throw new Exception($"Failed to linear move outside bay between third bay and {storageBay.Number + 1}");
                        }
                        break;
                }
            }

            Status = OrchestratalStatus.Finished;
        }
    }
}
