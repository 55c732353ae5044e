/*
 * Rollback that parks the tool held by the arm in a storage bay. The arm moves linearly onto the
 * bay position, the current tool is read, the quick connector is disengaged and the tool type is
 * checked against the bay. The arm then lifts, moves outside the bay, goes to an escape point and
 * returns to the flip and home. Only the power setting is applied before moving; speed and
 * acceleration stay as the robot provider already holds them. Non-T-slot calibration and any
 * failed step end in a Faulted status with an exception event.
 */
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Provider;

namespace BioAssemblyBot.Core.Orchestration.Movement._200Clickwell;

using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using Orchestration.Utilities;
using Physical;

public class PickUpToolClickwell200RollbackOrchestration : ClickwellFlipRollbackOrchestration
{
    readonly ILog log = LogManager.GetLogger(typeof(PickUpToolClickwell200RollbackOrchestration));
    private readonly StorageBay bay;
    private readonly RobotPartArm arm;
    public PickUpToolClickwell200RollbackOrchestration(IRobotProvider robot, IPhysicalProvider physicalProvider, StorageBay bay, string name, RobotPartArm arm = default) : base(robot, physicalProvider, name)
    {
        this.bay = bay;
        this.arm = arm;
        // Besides the provider and bay checks, this list rejects any arm other than Lefty or
        // Righty. The message is formatted with the arm value once, at construction.
        var requirements = new List<OrchestrationValidation>()
        {
            new OrchestrationValidation(() => Robot != null, Validation.RobotCanNotBeNull),
            new OrchestrationValidation(() => PhysicalProvider != null, Validation.PhysicalProviderCanNotBeNull),
            new OrchestrationValidation(() => PhysicalProvider.StorageBays != null, Validation.StorageBaysCanNotBeNull),
            new OrchestrationValidation(()=> PhysicalProvider.StorageBays.Any(x => x.Id == bay.Id) , Validation.StorageBayNeedsToBeValid),
            new OrchestrationValidation(()=> PhysicalProvider.StorageBays.First(x => x.Id == bay.Id).Equals(bay) , Validation.StorageBayInPhysicalProviderAndOrchestrationMustMatch),
            new OrchestrationValidation(() => Robot.Robot != null, Validation.RobotCantBeNull),
            new OrchestrationValidation(() => Robot.Robot.Flip != null, Validation.RobotsFlipCantBeNull),
            new OrchestrationValidation(() => Robot.Robot.Flip.Arm != null, Validation.RobotsFlipArmCantBeNull),
            new OrchestrationValidation(()=>arm.IsAnyOf(RobotPartArm.Lefty,RobotPartArm.Righty),
                                          string.Format(Validation.ArmTypeSelectionError, arm))
        };
        Requirements = requirements.AsReadOnly();
    }

    public override void Execute()
    {
        Status = OrchestratalStatus.Executing;

        try
        {
            log.Info($"Moving to Storage Bay '{bay.Number}' to pick up tool.");
            Robot.StepDescription = $"Moving to Storage Bay '{bay.Number+1}' to pick up tool.";

            Robot.PrepareToMove();

            Robot.PowerHigh = Robot.Robot.GetAllowedPowerHighSetting();
            // The bay position is kept so the lift point is later derived from the bay, not from
            // the arm's final position.
            var arrivalPosition = this.bay.Position.XYZ;

            // A false result stops the sequence before the connector is touched.
            if (!Robot.LinearMoveInLocal(arrivalPosition, 1, arm))
                throw new RobotException("Unable to move the bay points.");
            // The tool is read before disengaging. A null result means no tool, and the type check
            // below is skipped.
            var toolIfAny = PhysicalProvider.Robot.CurrentTool();

            QuickConnectorHelper.DisengageQuickConnector(Robot, PhysicalProvider);

            if (toolIfAny != null)
            {
                // This check runs after the connector has been disengaged, so a mismatch stops the
                // sequence with the arm still at the bay position. The bay's error text becomes
                // the exception message.
                if (!this.bay.IsAppropriateToolType(toolIfAny.ToolType, out var error))
                    throw new RobotException(error);
            }
            if (ReadOnlyCalibration.StorageBays.TSlotConnectors)
            {
                //move up a tiny bit for removal (storagebay below are 2 digits below the bottom of the flat part of the pipette
                Point3d moveup = new Point3d(arrivalPosition.X, (double)arrivalPosition.Y,
                                           arrivalPosition.Z + ReadOnlyCalibration.StorageBays
                                                                                 .AmbientToolApproachDepartVerticalDistance);
                if (!Robot.LinearMoveInLocal(moveup, 1, arm))
                    throw new RobotException("Unable to move up the small amount to clear the tool from storage bay.");
            }
            else
                throw new NotSupportedException("All bays are T-slot.  Maybe more need to be implemented if they ever exist");
            
            if (ReadOnlyCalibration.StorageBays.TSlotConnectors)
            {
                // The outside move starts from the lifted point reached just above.
                MoveOutsideStorageBay(bay, arm);
            }
            else
                throw new NotSupportedException("All bays are T-slot.  Maybe more need to be implemented if they ever exist");

            // The escape point is derived from the arm's current position, moved to the bay's
            // outside X. The move to it uses Lefty regardless of the arm field.
            SixAxisPoint escapePoint = GetStorageBayEscapePoint(bay);

            if (!Robot.LinearMoveInLocal(escapePoint, 1, RobotPartArm.Lefty))
            {
                throw new RobotException($"Unable to move to storage bay {bay.Number} escape point.");
            }
            
            MoveToFlipAndHome(arm);



        }
        catch (Exception? ex)
        {
            // Any exception, including NotSupportedException from non-T-slot calibration, sets
            // Faulted, is logged, and is raised as an event. The return skips Finished.
            Status = OrchestratalStatus.Faulted;
            log.Error("PickUpToolClickwell200RollbackOrchestration Orchestration Failed with exception", ex);
            FireOnExceptionThrown(new OrchestrationException(this, $"PickUpToolClickwell200RollbackOrchestration Orchestration Failed with exception. | {ex.Message}"));
            return;
        }

        Status = OrchestratalStatus.Finished;
    }
}
