/*
 * Raises the robot straight up to the safety height when its current Z is below the Z of the
 * safety point, keeping the current X, Y and orientation. When Z is at or above that height,
 * nothing moves and the orchestration finishes. A failed move or any exception sets Faulted, logs
 * it and raises the orchestration exception; no event is sent.
 */
namespace BioAssemblyBot.Core.Orchestration.Movement
{
    using BioAssemblyBot.Core.Orchestration.Components;

    using System;
    using BioAssemblyBot.Core.Provider;

    /// <summary>
    /// Raises the robot to the safety Z height if it is lower.
    /// </summary>
    public sealed class MoveToSafetyZHeightIfLowerOrchestration : StorageBayOrchestration
    {
        private readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(MoveToSafetyZHeightIfLowerOrchestration));

        public MoveToSafetyZHeightIfLowerOrchestration(IRobotProvider robot, Physical.IPhysicalProvider physicalProvider)
            : base(robot, physicalProvider, nameof(MoveToSafetyZHeightIfLowerOrchestration))
        {
        }

        /// <summary>
        /// Executes this orchestration.
        /// </summary>
        public override void Execute()
        {
            this.Status = BioAssemblyBot.Core.Orchestration.Components.OrchestratalStatus.Executing;
            try
            {
                var pointSafety = Robot.GetSafety();
                var pointCurrent = new CALBETOR.Core.Geometry.SixAxisPoint( Robot.GetFullPositionAsSixAxisPoint());
                // The comparison is strict. For example, current Z 50 with safety Z 120 moves to Z
                // 120 at the same X and Y, while current Z 120 or 150 causes no move.
                if (pointCurrent.XYZ.Z < pointSafety.XYZ.Z)
                {
                    // Only Z is replaced, so the target is the current pose lifted vertically.
                    pointCurrent.XYZ.Z = pointSafety.XYZ.Z;
                    // PrepareToMove is called only when a move will happen.
                    Robot.PrepareToMove();
                    if (!Robot.MoveToPoint(pointCurrent))
                    {
                        // The message is logged through the base Log here, then thrown so that the
                        // catch below also logs it and sets Faulted.
                        var ex = $"Error while AbortRun to point {pointCurrent}";
                        Log.Error(ex);
                        throw new Exception(ex);
                    }
                }
            }
            catch (Exception ex)
            {
                this.Status = BioAssemblyBot.Core.Orchestration.Components.OrchestratalStatus.Faulted;
                this.log.Error(Localize(-73305746), ex);
                FireOnExceptionThrown(new BioAssemblyBot.Core.Orchestration.Components.OrchestrationException(this, Localize(-73305762) + ex.Message));
                return;
            }

            this.Status = BioAssemblyBot.Core.Orchestration.Components.OrchestratalStatus.Finished;
        }
    }
}
