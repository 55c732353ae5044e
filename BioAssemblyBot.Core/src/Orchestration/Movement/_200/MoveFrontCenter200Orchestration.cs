/*
 * Moves the arm in a straight line to the front-center point that the base class derives from the
 * safety point and bay 0, using the allowed high power and the storage-bay high speed and
 * acceleration.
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
    public class MoveFrontCenter200Orchestration : MoveRightSide200Orchestration
    {
        public MoveFrontCenter200Orchestration(IRobotProvider robot, IPhysicalProvider physicalProvider) : base(robot, "MoveFrontCenter200Orchestration", physicalProvider) { }

        public override void Execute()
        {
            this.Status = OrchestratalStatus.Executing;

            Robot.PowerHigh = Robot.Robot.GetAllowedPowerHighSetting();
            Robot.Speed = ReadOnlyCalibration.StorageBays.HighSpeed;
            Robot.Acceleration = ReadOnlyCalibration.StorageBays.HighAcceleration;
            // FrontCenterPoint is null when the safety point or bay 0 is missing, so this move
            // depends on the requirement checks having passed.
            if (!Robot.LinearMoveInLocal(FrontCenterPoint.XYZ.X, FrontCenterPoint.XYZ.Y, FrontCenterPoint.XYZ.Z, FrontCenterPoint.UVW.U, FrontCenterPoint.UVW.V, FrontCenterPoint.UVW.W, 1, RobotPartArm.All))
            {
                // The exception is not caught here, so the status stays Executing rather than
                // becoming Faulted.
                throw new Exception("MoveToFrontOfStorageBayOrchestration LinearMoveInMachine FAILED");
            }
            this.Status = OrchestratalStatus.Finished;
        }
    }
}
