/*
 * Shared helpers for clickwell flip rollbacks. One builds an escape point from a storage bay using
 * the flip arm position; the other moves to the flip position and then to safety, throwing on any
 * failed move.
 */
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Provider;

namespace BioAssemblyBot.Core.Orchestration.Movement._200Clickwell
{
    /// <summary>
    /// Base class providing clickwells flip rollback functions
    /// </summary>
    public abstract class ClickwellFlipRollbackOrchestration : StorageBayOrchestration
    {
        protected ClickwellFlipRollbackOrchestration(IRobotProvider robot, IPhysicalProvider physicalProvider, string name)
            : base(robot, physicalProvider, name)
        {
        }

        /// <summary>
        /// Returns the flip arm position with X taken from the bay's outside point for the Lefty
        /// arm and the robot's current orientation.
        /// </summary>
        public SixAxisPoint GetStorageBayEscapePoint(StorageBay bay)
        {
            // Escape from storage bay
            var tPoint = GetOutsideStorageBayPosition(bay, RobotPartArm.Lefty);

            var escapePoint = Robot.Robot.Flip.Arm.Position;
            escapePoint.XYZ.X = tPoint.X;
            escapePoint.UVW = Robot.GetFullPositionAsSixAxisPoint().UVW;
            return escapePoint;
        }

        /// <summary>
        /// This moves to the flip position with the given arm.
        /// </summary>
        public void MoveToFlipAndHome(RobotPartArm arm)
        {
            if (!Robot.MoveToPoint(Robot.Robot.Flip.Arm.Position, arm: arm))
                throw new RobotException("Failed to move to Flip and home");

            // For Lefty, a second move goes to the same flip position with Righty and location
            // correction before the safety move.
            if (arm ==  RobotPartArm.Lefty &&
                !Robot.GoToPoint(Robot.Robot.Flip.Arm.Position, arm: RobotPartArm.Righty, locationCorrection: true))
                throw new RobotException("Failed to move to Flip and home");

            // Any failed step throws the same RobotException message.
            if (!Robot.MoveToSafety(true, true))
                throw new RobotException("Failed to move to Flip and home");
        }
    }
}
