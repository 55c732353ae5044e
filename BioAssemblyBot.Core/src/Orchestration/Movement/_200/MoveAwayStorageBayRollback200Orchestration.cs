/*
 * Backs out of a storage bay after a failed pickup. The constructor keeps the bay and arm and sets
 * the requirement checks for providers and storage-bay calibration. Execute logs the step, lifts
 * above the bay with the chosen arm, then runs the inherited pickup rollback for the same bay.
 */
#region

using System;
using System.Collections.Generic;
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.BioStorageBotController;
using BioAssemblyBot.Core.GantryController;
using BioAssemblyBot.Core.ImagerController;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Provider;

#endregion

namespace BioAssemblyBot.Core.Orchestration.Movement._200
{
    /// <summary>
    /// Leaves a storage bay after a failed pickup by lifting above the bay with the chosen arm,
    /// then running the pickup rollback.
    /// </summary>
    public class MoveAwayStorageBayRollback200Orchestration : PickUpToolRollback200Orchestration
    {
        private readonly StorageBay _bay;
        private readonly RobotPartArm _arm;

        public MoveAwayStorageBayRollback200Orchestration(IRobotProvider robot, IEventSender eventSender, IPhysicalProvider physicalProvider, IBioStorageBotController bioStorageBotController, IGantryController gantryController, IImagerController imagerController, StorageBay bay, RobotPartArm arm = RobotPartArm.All) : base(robot, eventSender, physicalProvider, bioStorageBotController, gantryController, imagerController, bay)
        {
            // The same bay is also passed to the base constructor, so the lift and the rollback
            // act on one bay.
            this._bay = bay;
            // Defaults to RobotPartArm.All; the arm is used only by MoveAboveStorageBay and in the
            // calibration message.
            this._arm = arm;
            // Each check is a lambda, so it reads provider and calibration state when the
            // requirements are evaluated, not when this constructor runs.
            var requirements = new List<OrchestrationValidation>
            {
                new OrchestrationValidation(() => Robot != null, "Robot provider is not set."),
                new OrchestrationValidation(() => PhysicalProvider.StorageBays != null, "Physical provider storageBays is not set."),
                new OrchestrationValidation(() => PhysicalProvider != null, "Physical provider is not set."),
                new OrchestrationValidation(() => eventSender != null, "eventSender is not set."),
                new OrchestrationValidation(() => BioStorageBotController != null, "BioStorageBotController provider is not set."),
                new OrchestrationValidation(() => GantryController != null, "GantryController provider is not set."),
                new OrchestrationValidation(() => ImagerController != null, "ImagerController provider is not set."),
                new OrchestrationValidation(() => ReadOnlyCalibration.StorageBays.IsCalibrated, $"Component (current arm '{_arm}') does not have calibration.")
            };
            Requirements = requirements.AsReadOnly();
        }

        public override void Execute()
        {
            this.Status = OrchestratalStatus.Executing;

            // The log shows the bay number one-based, so bay number 0 is reported as "Storage Bay
            // 1".
            var message = string.Format("Moving Away From Storage Bay {0}", this._bay.Number + 1);
            Log.Info(message);
            Robot.StepDescription = message;
            // Only the T-slot connector layout is supported; the other layout throws before any
            // motion.
            if (ReadOnlyCalibration.StorageBays.TSlotConnectors)
            {
                MoveAboveStorageBay(_bay, _arm);
            }
            else
            {
                // This exception is not caught here, so the status stays Executing instead of
                // being set to Faulted.
                throw new NotSupportedException(
                    "TSlotConnectors is false, which is not a supported configuration. " +
                    "These methods will be removed with BioAssemblyBot 2.0.");
            }
            
            // The rollback runs only after the lift returns; if the lift or the configuration
            // check throws, the rollback is skipped.
            base.Execute();
        }
    }
}
