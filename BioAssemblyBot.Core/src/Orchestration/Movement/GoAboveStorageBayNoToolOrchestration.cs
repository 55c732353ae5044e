using System;
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Provider;
using log4net;

namespace BioAssemblyBot.Core.Orchestration.Movement
{
    /// <summary>
    /// Moves the robot to the storage bay set. Goes above the max Z if there is enough room to minimize the amount of linear movement.
    /// </summary>
    public sealed class GoAboveStorageBayNoToolOrchestration : PrintStateOrchestration
    {
        private readonly IEventSender eventSender;
        private readonly ILog log;
        private readonly StorageBay bay;
        /// <summary>
        /// Add'l height to 'a bove' the max height (or limited movement).
        /// </summary>
        private readonly int additionalHeight;
        private readonly RobotPartArm arm;

        /// <summary>
        /// The physical provider the factory passes is not kept: the robot provider gives what the
        /// move needs. With no arm named, the robot provider's default (All) is used.
        /// </summary>
        public GoAboveStorageBayNoToolOrchestration(IRobotProvider robot, IEventSender eventSender, IPhysicalProvider physicalProvider, StorageBay bay, int additionalHeight = 0, RobotPartArm arm = RobotPartArm.All)
            : base(robot, nameof(GoAboveStorageBayNoToolOrchestration))
        {
            log = LogManager.GetLogger(typeof(GoAboveStorageBayNoToolOrchestration));
            this.eventSender = eventSender;
            this.bay = bay;
            this.additionalHeight = additionalHeight;
            this.arm = arm;
        }

        /// <summary>
        /// Executes the orchestration.
        /// </summary>
        public override void Execute()
        {
            this.Status = OrchestratalStatus.Executing;

            try
            {
                // The log shows the zero-based bay number, while the step description adds 1 for
                // display.
                log.Info($"Moving to storage bay {bay.Number}");
                Robot.StepDescription = $"Moving to storage bay {bay.Number + 1}";

                // Take the bay and return the xyz and uvw points. Add height to Z and then pass them into the robot.
                Point3d basePoint = bay.Position.XYZ;
                Point3d toolAngles = new Point3d(
                    bay.Position.UVW.U,
                    bay.Position.UVW.V,
                    bay.Position.UVW.W);
                // The approach height is the bay's Z plus the calibrated approach distance plus
                // additionalHeight. Example: 100 + 50 + 20 = 170.
                Point3d abovePoint = new Point3d(basePoint.X, basePoint.Y, basePoint.Z + ReadOnlyCalibration.StorageBays.RetrieveApproachDistanceAbove + additionalHeight);

                Robot.PowerHigh = Robot.Robot.GetAllowedPowerHighSetting();
                Robot.Speed = ReadOnlyCalibration.StorageBays.HighSpeed;
                Robot.Acceleration = ReadOnlyCalibration.StorageBays.HighAcceleration;

                // Move in Local to the above point. 
                // Exception may be thrown.
                if (!Robot.GoInLocal(abovePoint, toolAngles, 1, null, null, null, null, arm, null))
                    throw new RobotException("Failed to move the robot above the storage bay.");
            }
            catch (Exception e)
            {
                this.Status = OrchestratalStatus.Faulted;
                // A failure here is logged as a warning, reported as an error event, and the
                // orchestration is faulted.
                log.WarnFormat("STORAGE BAY {0} could not be prepared. SKIPPING.\nReason: {1}", bay.Number, e);
                eventSender.SendEvent($"Failed to move the robot Above Bay number {bay.Number + 1}.", BabEvent.SeverityLevel.Error);
                FireOnExceptionThrown(new OrchestrationException(this, "Bay preparation failed. " + e.Message));
                return;
            }

            this.Status = OrchestratalStatus.Finished;
        }
    }
}
