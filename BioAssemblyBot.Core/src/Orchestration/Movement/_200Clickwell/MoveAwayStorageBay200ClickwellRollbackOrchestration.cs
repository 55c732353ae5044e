/*
 * Rollback that releases a tool into a storage bay and leaves it there. The arm moves above the
 * bay, then linearly down onto the bay position, disengages the quick connector and lifts slightly
 * to clear the bay. It then moves outside the bay, slides to an escape point and goes to the flip
 * and home. Speed and acceleration are the calibrated low values. Only T-slot bays are handled:
 * otherwise a NotSupportedException is thrown, and, like any failed move, it is caught and
 * reported as a Faulted status with an exception event.
 */
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Provider;

namespace BioAssemblyBot.Core.Orchestration.Movement._200Clickwell;

using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using Physical;
using BioAssemblyBot.Core.Orchestration.Utilities;

public sealed class MoveAwayStorageBay200ClickwellRollbackOrchestration : ClickwellFlipRollbackOrchestration
{
    readonly ILog log = LogManager.GetLogger(typeof(MoveAwayStorageBay200ClickwellRollbackOrchestration));
    private readonly StorageBay bay;
    private readonly RobotPartArm arm;
    public MoveAwayStorageBay200ClickwellRollbackOrchestration(IRobotProvider robot, IPhysicalProvider physicalProvider, StorageBay bay, string name, RobotPartArm arm = default) : base(robot, physicalProvider, name)
    {
        this.bay = bay;
        this.arm = arm;
        // Besides the provider and bay checks, this list rejects any arm other than Lefty or
        // Righty. When arm is omitted it takes the enum's default value, which passes only if that
        // value is one of the two. The error text is formatted with the arm value once, here.
        var requirements = new List<OrchestrationValidation>()
        {
            new OrchestrationValidation(() => Robot != null, Validation.RobotCanNotBeNull),
            new OrchestrationValidation(() => PhysicalProvider != null, Validation.PhysicalProviderCanNotBeNull),
            new OrchestrationValidation(()=> PhysicalProvider.StorageBays.Any(x => x.Id == bay.Id), Validation.StorageBayNeedsToBeValid),
            new OrchestrationValidation(() => PhysicalProvider.StorageBays != null, Validation.StorageBaysCanNotBeNull),
            new OrchestrationValidation(()=> PhysicalProvider.StorageBays.First(x => x.Id == bay.Id).Equals(bay), Validation.StorageBayInPhysicalProviderAndOrchestrationMustMatch),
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
            // The log uses the raw bay number and the step text adds one, so bay 0 is shown to the
            // operator as '1'.
            this.log.Info($"Moving away Storage Bay '{this.bay.Number}'.");
            Robot.StepDescription = $"Moving away Storage Bay '{this.bay.Number + 1}'.";

            // The bay position is captured before any move, so the later lift is computed from the
            // bay rather than from wherever the arm ends up.
            var onlyTip = this.bay.Position.XYZ;

            Robot.PrepareToMove();

            Robot.PowerHigh = Robot.Robot.GetAllowedPowerHighSetting();
            // Low speed and acceleration are set once here and apply to the moves that follow.
            Robot.Speed = ReadOnlyCalibration.StorageBays.LowSpeed;
            Robot.Acceleration = ReadOnlyCalibration.StorageBays.LowAcceleration;

            // Each T-slot test re-reads calibration. A false value throws, and the catch block
            // turns that into a fault.
            if (ReadOnlyCalibration.StorageBays.TSlotConnectors)
            {
                MoveAboveStorageBay(bay, arm);
            }
            else
                throw new NotSupportedException("All bays are T-slot.  Maybe more need to be implemented if they ever exist");

            // A false result is turned into a RobotException, so the connector is disengaged only
            // after the arm has reached the bay position.
            if (!Robot.LinearMoveInLocal(bay.Position.XYZ, 1, arm))
                throw new RobotException($"Unable to move the bay points.");

            QuickConnectorHelper.DisengageQuickConnector(Robot, PhysicalProvider);

            if (ReadOnlyCalibration.StorageBays.TSlotConnectors)
            {
                //move up a tiny bit for removal (storagebay below are 2 digits below the bottom of the flat part of the pipette
                var moveup = new Point3d(onlyTip.X, onlyTip.Y, onlyTip.Z + ReadOnlyCalibration.StorageBays.AmbientToolApproachDepartVerticalDistance);
                if (!Robot.LinearMoveInLocal(moveup, 1, arm))
                    throw new RobotException("Unable to move up the small amount to clear the tool from storage bay.");
            }
            else
                throw new NotSupportedException("All bays are T-slot.  Maybe more need to be implemented if they ever exist");

            if (ReadOnlyCalibration.StorageBays.TSlotConnectors)
            {
                MoveOutsideStorageBay(bay, arm);
            }
            else
                throw new NotSupportedException("All bays are T-slot.  Maybe more need to be implemented if they ever exist");

            // The escape point is derived from the arm's current position, moved to the bay's
            // outside X. The move to it uses Lefty whatever arm was given.
            SixAxisPoint escapePoint = GetStorageBayEscapePoint(bay);

            if (!Robot.LinearMoveInLocal(escapePoint, 1, RobotPartArm.Lefty))
            {
                throw new RobotException($"Unable to move to storage bay {bay.Number} escape point.");
            }

            MoveToFlipAndHome(arm);

        }
        catch (Exception? ex)
        {
            // Status becomes Faulted and the return skips the Finished assignment. The failure
            // reaches callers only through the exception event, not as a thrown exception.
            Status = OrchestratalStatus.Faulted;
            log.Error("MoveAwayStorageBay200ClickwellRollbackOrchestration Orchestration Failed with exception", ex);
            FireOnExceptionThrown(new OrchestrationException(this, $"MoveAwayStorageBay200ClickwellRollbackOrchestration Orchestration Failed with exception. | {ex.Message}"));
            return;
        }

        Status = OrchestratalStatus.Finished;
    }
}
