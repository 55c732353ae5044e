/*
 * Moves the robot into a storage bay. It sets the allowed high power and the storage bays' low
 * speed and acceleration, disengages the quick connector through QuickConnectorHelper, then makes
 * a linear move in local coordinates to the bay's XYZ position for the chosen arm. Failures set
 * Faulted, log a warning, send an Error-level event with the one-based bay number and raise the
 * orchestration exception.
 */
namespace BioAssemblyBot.Core.Orchestration.Movement
{
    using BioAssemblyBot.Core.Orchestration.Utilities;
    using BioAssemblyBot.Core.Orchestration.Components;

    using System;
    using CALBETOR.Core.Geometry;
    using BioAssemblyBot.Core.Calibration;

    /// <summary>
    /// Moves the robot into a storage bay.
    /// </summary>
    public sealed class MoveToStorageBayOrchestration : PrintStateOrchestration
    {
        private readonly BioAssemblyBot.Core.Physical.IPhysicalProvider physicalProvider;

        private readonly IEventSender eventSender;

        private readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(MoveToStorageBayOrchestration));


        private readonly RobotPartArm arm;
        private readonly BioAssemblyBot.Core.Physical.StorageBay bay;

        public MoveToStorageBayOrchestration(BioAssemblyBot.Core.Provider.IRobotProvider robot, IEventSender eventSender, BioAssemblyBot.Core.Physical.IPhysicalProvider physicalProvider,
            BioAssemblyBot.Core.Physical.StorageBay bay, RobotPartArm arm = RobotPartArm.All)
            : base(robot, nameof(MoveToStorageBayOrchestration))
        {
            this.eventSender = eventSender;
            this.physicalProvider = physicalProvider;
            this.bay = bay;
            this.arm = arm;
        }

        /// <summary>
        /// Executes this orchestration.
        /// </summary>
        public override void Execute()
        {
            this.Status = BioAssemblyBot.Core.Orchestration.Components.OrchestratalStatus.Executing;
            try
            {
                // The log shows the stored bay number, while the step description shows it plus
                // one.
                this.log.Info(string.Format(Localize(-73333760), this.bay.Number));
                Robot.StepDescription = string.Format(Localize(-73333760), this.bay.Number + 1);

                Robot.PowerHigh = Robot.Robot.GetAllowedPowerHighSetting();
                // Entry into the bay uses the low speed and acceleration; the outside and rollback
                // orchestrations use the high values.
                Robot.Speed = ReadOnlyCalibration.StorageBays.LowSpeed;
                Robot.Acceleration = ReadOnlyCalibration.StorageBays.LowAcceleration;

                // disengage the quick connector if needed
                QuickConnectorHelper.DisengageQuickConnector(this.Robot, this.physicalProvider, true);

                // Only the bay's XYZ is passed; its orientation is not part of this move.
                var position = this.bay.Position.XYZ;

                // Local index 1 is used for the linear move. A false return becomes a
                // RobotException handled below.
                if (!Robot.LinearMoveInLocal(position, 1, this.arm)) 
                {
                    throw new RobotException(Localize(-73302414));
                }
            }
            catch (Exception ex)
            {
                this.Status = BioAssemblyBot.Core.Orchestration.Components.OrchestratalStatus.Faulted;
                // Logged at warning level even though Status is already Faulted.
                this.log.WarnFormat(Localize(-73333752), this.bay.Number, ex);
                this.eventSender.SendEvent(string.Format(Localize(-73333742), this.bay.Number + 1), BabEvent.SeverityLevel.Error);
                FireOnExceptionThrown(new BioAssemblyBot.Core.Orchestration.Components.OrchestrationException(this, Localize(-73333719) + ex.Message));
                return;
            }

            this.Status = BioAssemblyBot.Core.Orchestration.Components.OrchestratalStatus.Finished;
        }
    }
}
