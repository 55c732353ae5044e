/*
 * Moves the arm from a storage bay out to the point just outside that bay, at safety height, using
 * the low storage-bay speed and acceleration. If the arm is below the safety Z, it first rises to
 * that height. It then turns to the bay's orientation in place and moves in a straight line to the
 * bay's outside X and Y, holding the safety Z. Bays 3 and 4 are reached by way of bay 2's outside
 * point first. A failed move throws and leaves the status at Executing.
 */
#region

using System;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Provider;
using CALBETOR.Core.Geometry;

#endregion

namespace BioAssemblyBot.Core.Orchestration.Movement._200
{
    public class MoveOutsideBayRightSide200Orchestration : MoveRightSide200Orchestration
    {
        private readonly StorageBay _bay;

        public MoveOutsideBayRightSide200Orchestration(IRobotProvider robot, IPhysicalProvider physicalProvider, StorageBay bay) : base(robot, "MoveOutsideBayRightSide200Orchestration", physicalProvider)
        {
            _bay = bay;
        }

        public override void Execute()
        {
            this.Status = OrchestratalStatus.Executing;

            Robot.PowerHigh = Robot.Robot.GetAllowedPowerHighSetting();
            Robot.Speed = ReadOnlyCalibration.StorageBays.LowSpeed;
            Robot.Acceleration = ReadOnlyCalibration.StorageBays.LowAcceleration;
            var currentPosition = new SixAxisPoint(Robot.GetFullPosition());
            // Only a rise is made: with safety Z at 300, a current Z of 120 is lifted to 300,
            // while a current Z of 350 is left as is.
            if (currentPosition.XYZ.Z < Safety.XYZ.Z)
            {
                var targetPosition = new SixAxisPoint(currentPosition);
                targetPosition.XYZ.Z = Safety.XYZ.Z;
                // The raised target keeps X, Y and orientation from the current position; only Z
                // changes.
                Robot.MoveToPointContinuousPath(targetPosition);
            }
            // Bay numbers are zero-based; the error messages add one to show them one-based.
            switch (_bay.Number)
            {
                case 0:
                    // Targeting the current position with the bay's orientation turns the tool
                    // before any horizontal travel.
                    if (!Robot.GoInLocal(Robot.Position, FirstBay.Position.UVW.ToPoint3d(), assumeLocal: true))
                    {
                        throw new Exception("1MoveOutsideBayRightSide200Orchestration GoInMachine FAILED");
                    }
                    // Z comes from the safety point, not from the bay, so the move stays at safety
                    // height.
                    if (!Robot.LinearMoveInLocal(FirstBay.DistanceOutsidePoint.X, FirstBay.DistanceOutsidePoint.Y, Safety.XYZ.Z, FirstBay.Position.UVW.U, FirstBay.Position.UVW.V, FirstBay.Position.UVW.W, 1, RobotPartArm.All))
                    {
                        throw new Exception("2MoveOutsideBayRightSide200Orchestration GoInMachine FAILED");
                    }
                    break;
                case 1:
                    if (!Robot.GoInLocal(Robot.Position, SecondBay.Position.UVW.ToPoint3d(), assumeLocal: true))
                    {
                        throw new Exception("3MoveOutsideBayRightSide200Orchestration GoInMachine FAILED");
                    }
                    if (!Robot.LinearMoveInLocal(SecondBay.DistanceOutsidePoint.X, SecondBay.DistanceOutsidePoint.Y, Safety.XYZ.Z, SecondBay.Position.UVW.U, SecondBay.Position.UVW.V, SecondBay.Position.UVW.W, 1, RobotPartArm.All))
                    {
                        throw new Exception("4WMoveOutsideBayRightSide200Orchestration GoInMachine FAILED");
                    }
                    break;
                case 2:
                    if (!Robot.GoInLocal(Robot.Position, ThirdBay.Position.UVW.ToPoint3d(), assumeLocal: true))
                    {
                        throw new Exception("5MoveOutsideBayRightSide200Orchestration GoInMachine FAILED");
                    }
                    if (!Robot.LinearMoveInLocal(ThirdBay.DistanceOutsidePoint.X, ThirdBay.DistanceOutsidePoint.Y, Safety.XYZ.Z, ThirdBay.Position.UVW.U, ThirdBay.Position.UVW.V, ThirdBay.Position.UVW.W, 1, RobotPartArm.All))
                    {
                        throw new Exception("6MoveOutsideBayRightSide200Orchestration GoInMachine FAILED");
                    }
                    break;
                case 3:
                // Bays 3 and 4 first go to bay 2's outside point with bay 2's orientation, then
                // move to their own outside point and orientation.
                case 4:
                    if (!Robot.GoInLocal(Robot.Position, ThirdBay.Position.UVW.ToPoint3d(), assumeLocal: true))
                    {
                        throw new Exception($"7MoveOutsideBayRightSide200Orchestration GoInMachine FAILED (Bay: {_bay.Number + 1})");
                    }
                    if (!Robot.LinearMoveInLocal(ThirdBay.DistanceOutsidePoint.X, ThirdBay.DistanceOutsidePoint.Y, Safety.XYZ.Z, ThirdBay.Position.UVW.U, ThirdBay.Position.UVW.V, ThirdBay.Position.UVW.W, 1, RobotPartArm.All))
                    {
                        throw new Exception($"8MoveOutsideBayRightSide200Orchestration GoInMachine FAILED (Bay: {_bay.Number + 1})");
                    }
                    if (!Robot.LinearMoveInLocal(_bay.DistanceOutsidePoint.X, _bay.DistanceOutsidePoint.Y, Safety.XYZ.Z, _bay.Position.UVW.U, _bay.Position.UVW.V, _bay.Position.UVW.W, 1, RobotPartArm.All))
                    {
                        throw new Exception($"9MoveOutsideBayRightSide200Orchestration GoInMachine FAILED (Bay: {_bay.Number + 1})");
                    }
                    break;
                // Any bay number other than 0 to 4 is rejected.
                default:
                    throw new NotImplementedException($"MoveOutsideBayRightSide200Orchestration is not implemented for {_bay.Number + 1} number of coordinates.");
            }

            this.Status = OrchestratalStatus.Finished;
        }
    }
}
