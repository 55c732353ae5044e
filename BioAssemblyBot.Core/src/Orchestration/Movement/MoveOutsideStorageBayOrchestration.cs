/*
 * Moves the robot out of a storage bay at the storage bays' high speed and acceleration, with the
 * allowed high power setting. The motion is delegated to MoveOutsideStorageBayWithOrientation from
 * the base class. It runs only when calibration reports T-slot connectors; otherwise a
 * NotSupportedException is raised and handled like any other failure. A failure sets Faulted, logs
 * an error, sends an Error-level event with the bay number and raises the orchestration exception.
 */
namespace BioAssemblyBot.Core.Orchestration.Movement
{
    using BioAssemblyBot.Core.Calibration;

    using System;
    using CALBETOR.Core.Geometry;

    /// <summary>
    /// Moves the robot outside a storage bay.
    /// </summary>
    public sealed class MoveOutsideStorageBayOrchestration : StorageBayOrchestration
    {
        private readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(MoveOutsideStorageBayOrchestration));
        private readonly IEventSender eventSender;
        private readonly BioAssemblyBot.Core.Physical.StorageBay bay;

        public MoveOutsideStorageBayOrchestration(BioAssemblyBot.Core.Provider.IRobotProvider robot, IEventSender eventSender, BioAssemblyBot.Core.Physical.IPhysicalProvider physicalProvider, BioAssemblyBot.Core.Physical.StorageBay bay)
            : base(robot, physicalProvider, nameof(MoveOutsideStorageBayOrchestration))
        {
            this.eventSender = eventSender;
            this.bay = bay;
        }

        /// <summary>
        /// Executes this orchestration.
        /// </summary>
        public override void Execute()
        {
            this.Status = BioAssemblyBot.Core.Orchestration.Components.OrchestratalStatus.Executing;
            try
            {
                // The log uses bay.Number as stored, while the step description and the event add
                // one, so bay 0 appears to the user as bay 1.
                this.log.Info(string.Format(Localize(-73338587), this.bay.Number));
                Robot.StepDescription = string.Format(Localize(-73338587), this.bay.Number + 1);

                // Power, speed and acceleration are set before the motion and are not restored
                // afterwards.
                Robot.PowerHigh = Robot.Robot.GetAllowedPowerHighSetting();
                Robot.Speed = ReadOnlyCalibration.StorageBays.HighSpeed;
                Robot.Acceleration = ReadOnlyCalibration.StorageBays.HighAcceleration;
                // Without T-slot connectors there is no supported exit motion, so the
                // orchestration fails instead of moving.
                if (ReadOnlyCalibration.StorageBays.TSlotConnectors)
                {
                    MoveOutsideStorageBayWithOrientation(this.bay);
                }
                else
                {
                    throw new NotSupportedException(Localize(-73305735));
                }
            }
            catch (Exception ex)
            {
                this.Status = BioAssemblyBot.Core.Orchestration.Components.OrchestratalStatus.Faulted;
                this.log.Error(Localize(-73338574), ex);
                // This failure is sent as Error, not Anomaly as in the move-home orchestration.
                this.eventSender.SendEvent(string.Format(Localize(-73338549), this.bay.Number + 1), BabEvent.SeverityLevel.Error);
                FireOnExceptionThrown(new BioAssemblyBot.Core.Orchestration.Components.OrchestrationException(this, Localize(-73338540) + ex.Message));
                return;
            }

            this.Status = BioAssemblyBot.Core.Orchestration.Components.OrchestratalStatus.Finished;
        }
    }
}
