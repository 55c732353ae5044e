/*
 * Runs one storage bay move as an orchestration step. Execute marks itself as executing, applies
 * high power and the storage bay speed and acceleration, then hands the bay and arm to the
 * inherited GoOutsideStorageBayWithOrientation. Any exception is logged, sent as an error event
 * and reported through FireOnExceptionThrown, leaving the status Faulted. Otherwise the status
 * ends as Finished.
 */
using System;
using log4net;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Provider;
using BioAssemblyBot.Core.Physical;

namespace BioAssemblyBot.Core.Orchestration.Movement
{
    /// <summary>
    /// Moves the robot above and to the side of a storage bay.
    /// </summary>
    public sealed class GoOutsideStorageBayOrchestration : StorageBayOrchestration
    {
        private readonly IEventSender eventSender;
        /// <summary>
        /// Logger for use in this class.
        /// </summary>
        private readonly ILog log;
        private readonly StorageBay bay;
        private readonly CALBETOR.Core.Geometry.RobotPartArm arm;

        /// <summary>
        /// Unlike the no-tool bay moves, the physical provider is passed on to the base class. The
        /// arm defaults to All.
        /// </summary>
        public GoOutsideStorageBayOrchestration(IRobotProvider robot, IEventSender eventSender, IPhysicalProvider physicalProvider, StorageBay bay, CALBETOR.Core.Geometry.RobotPartArm arm = CALBETOR.Core.Geometry.RobotPartArm.All)
            : base(robot, physicalProvider, nameof(GoOutsideStorageBayOrchestration))
        {
            log = LogManager.GetLogger(typeof(GoOutsideStorageBayOrchestration));
            this.eventSender = eventSender;
            this.bay = bay;
            this.arm = arm;
        }

        public override void Execute()
        {
            this.Status = OrchestratalStatus.Executing;

            try
            {
                // The log uses the zero-based bay number, while the step description adds 1 for
                // display.
                log.Info($"Moving to bay {bay.Number}");
                Robot.StepDescription = $"Moving to bay { bay.Number + 1}";
                // These settings are applied before the setup check, so they stay in effect even
                // when an unsupported setup faults.
                Robot.PowerHigh = Robot.Robot.GetAllowedPowerHighSetting();
                Robot.Speed = ReadOnlyCalibration.StorageBays.HighSpeed;
                Robot.Acceleration = ReadOnlyCalibration.StorageBays.HighAcceleration;

                // Only T-slot connector bays are handled; any other setup faults with
                // NotSupportedException.
                if (ReadOnlyCalibration.StorageBays.TSlotConnectors)
                    GoOutsideStorageBayWithOrientation(bay, arm);
                else
                    throw new NotSupportedException(
                        "'GoOutsideStorageBayWithOrientation' is the only implemented way to move to outside of storage bay.");
            }
            catch (Exception e)
            {
                this.Status = OrchestratalStatus.Faulted;
                log.Error("Exception Thrown", e);
                // The event uses the one-based bay number to match the step description.
                eventSender.SendEvent($"Failed to move the robot Above Outside Bay number {bay.Number + 1}.", BabEvent.SeverityLevel.Error);
                FireOnExceptionThrown(new OrchestrationException(this, "Bay preparation failed. " + e.Message));
                // Returning here skips the Finished assignment, so the status stays Faulted.
                return;
            }

            this.Status = OrchestratalStatus.Finished;
        }
    }
}
