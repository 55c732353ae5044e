/*
 * Rollback move that backs the robot out from a storage bay to a point outside the bay, holding
 * its orientation, and then to the flip and home position. The constructor stores the bay and arm
 * and builds the requirement checks. Execute sets power, high speed and high acceleration from
 * calibration, then runs the two inherited base-class moves in order. Any failure becomes a
 * Faulted status plus an exception event instead of an exception thrown to the caller.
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
using Utilities;

public sealed class MoveAboveStorageBay200ClickwellRollbackOrchestration : ClickwellFlipRollbackOrchestration
{
    /// <summary>
    /// The logger is registered under MoveToStorageBayRollbackOrchestration, so its entries appear
    /// under that name rather than this class's.
    /// </summary>
    readonly ILog log = LogManager.GetLogger(typeof(MoveToStorageBayRollbackOrchestration));
    private readonly StorageBay bay;
    private readonly RobotPartArm arm;
    public MoveAboveStorageBay200ClickwellRollbackOrchestration(IRobotProvider robot, IPhysicalProvider physicalProvider, StorageBay bay, string name, RobotPartArm arm = default) : base(robot, physicalProvider, name)
    {
        this.bay = bay;
        this.arm = arm;
        // Each check is a lambda, so it reads Robot, PhysicalProvider and the bay when the
        // requirements are evaluated, not when the list is built here. The bay must be found in
        // the provider by Id and must also equal the provider's entry with that Id.
        var requirements = new List<OrchestrationValidation>()
        {
            new OrchestrationValidation(() => Robot != null, Validation.RobotCanNotBeNull),
            new OrchestrationValidation(() => PhysicalProvider != null, Validation.PhysicalProviderCanNotBeNull),
            new OrchestrationValidation(() => PhysicalProvider.StorageBays != null, Validation.StorageBaysCanNotBeNull),
            new OrchestrationValidation(()=> PhysicalProvider.StorageBays.Any(x => x.Id == bay.Id), Validation.StorageBayNeedsToBeValid),
            new OrchestrationValidation(()=> PhysicalProvider.StorageBays.First(x => x.Id == bay.Id).Equals(bay), Validation.StorageBayInPhysicalProviderAndOrchestrationMustMatch),
            new OrchestrationValidation(()=> Robot.Robot != null, Validation.RobotCantBeNull),
            new OrchestrationValidation(()=> Robot.Robot.Flip != null, Validation.RobotsFlipCantBeNull),
            new OrchestrationValidation(()=> Robot.Robot.Flip.Arm != null, Validation.RobotsFlipArmCantBeNull),
        };
        Requirements = requirements.AsReadOnly();
    }

    public override void Execute()
    {
        Status = OrchestratalStatus.Executing;

        try
        {
            log.InfoFormat($"Moving to Storage Bay '{bay.Number}'.");
            // The log shows the raw bay number while the operator-facing step text adds one, so a
            // bay with Number 0 is shown as '1'.
            Robot.StepDescription = $"Moving to Storage Bay '{bay.Number+1}'.";
            Robot.PrepareToMove();

            // Power, speed and acceleration are all set after PrepareToMove and before the first
            // move.
            Robot.PowerHigh = Robot.Robot.GetAllowedPowerHighSetting();
            Robot.Speed = ReadOnlyCalibration.StorageBays.HighSpeed;
            Robot.Acceleration = ReadOnlyCalibration.StorageBays.HighAcceleration;
            GoOutsideStorageBayWithOrientation(bay, arm);
            MoveToFlipAndHome(arm);
        }
        catch (Exception? ex)
        {
            // Any exception, whether from a move or from a null bay, ends here: status becomes
            // Faulted, the error is logged and raised as an event, and the return keeps the status
            // from being overwritten with Finished.
            Status = OrchestratalStatus.Faulted;
            log.Error($"MoveToStorageBayRollbackOrchestration Orchestration Failed with exception", ex);
            FireOnExceptionThrown(new OrchestrationException(this, $"MoveToStorageBayRollbackOrchestration Orchestration Failed with exception. | {ex.Message}"));
            return;
        }

        Status = OrchestratalStatus.Finished;
    }
}
