/*
 * Rollback that takes the arm above a storage bay, then outside it with the bay's orientation, and
 * finally to the flip and home, all at the calibrated high speed and acceleration. The three moves
 * are base-class steps run in that order. The first exception from any of them skips the rest and
 * is reported as a Faulted status with an exception event rather than thrown to the caller.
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

public sealed class ReturnTool200ClickwellRollbackOrchestration : ClickwellFlipRollbackOrchestration
{
    readonly ILog log = LogManager.GetLogger(typeof(MoveToStorageBayRollbackOrchestration));
    private readonly StorageBay bay;
    private readonly RobotPartArm arm;
    public ReturnTool200ClickwellRollbackOrchestration(IRobotProvider robot, IPhysicalProvider physicalProvider, StorageBay bay, string name, RobotPartArm arm = default) : base(robot, physicalProvider, name)
    {
        this.bay = bay;
        this.arm = arm;
        // The checks are lambdas run later. Unlike the tool-handling rollbacks, this list does not
        // restrict arm to Lefty or Righty.
        var requirements = new List<OrchestrationValidation>()
        {
            new OrchestrationValidation(() => Robot != null, Validation.RobotCanNotBeNull),
            new OrchestrationValidation(() => PhysicalProvider != null, Validation.PhysicalProviderCanNotBeNull),
            new OrchestrationValidation(() => PhysicalProvider.StorageBays != null, Validation.StorageBaysCanNotBeNull),
            new OrchestrationValidation(()=> PhysicalProvider.StorageBays.Any(x => x.Id == bay.Id), Validation.StorageBayNeedsToBeValid),
            new OrchestrationValidation(()=> PhysicalProvider.StorageBays.First(x => x.Id == bay.Id).Equals(bay), Validation.StorageBayInPhysicalProviderAndOrchestrationMustMatch),
            new OrchestrationValidation(() => Robot.Robot != null, Validation.RobotCantBeNull),
            new OrchestrationValidation(() => Robot.Robot.Flip != null, Validation.RobotsFlipCantBeNull),
            new OrchestrationValidation(() => Robot.Robot.Flip.Arm != null, Validation.RobotsFlipArmCantBeNull),
        };
        Requirements = requirements.AsReadOnly();
    }

    public override void Execute()
    {
        Status = OrchestratalStatus.Executing;

        try
        {
            log.InfoFormat($"Moving to Storage Bay '{bay.Number}'.");
            // The log keeps the raw bay number while the step text adds one, so bay 0 is shown as
            // '1'.
            Robot.StepDescription = $"Moving to Storage Bay '{bay.Number + 1}'.";
            Robot.PrepareToMove();

            Robot.PowerHigh = Robot.Robot.GetAllowedPowerHighSetting();
            Robot.Speed = ReadOnlyCalibration.StorageBays.HighSpeed;
            Robot.Acceleration = ReadOnlyCalibration.StorageBays.HighAcceleration;
            // The move above the bay runs first, and the outside move starts from wherever that
            // move left the arm.
            MoveAboveStorageBay(bay, arm);
            GoOutsideStorageBayWithOrientation(bay, arm);
            MoveToFlipAndHome(arm);

        }
        catch (Exception? ex)
        {
            // Status becomes Faulted and the return keeps Finished from being set. The failure is
            // reported only through the exception event.
            Status = OrchestratalStatus.Faulted;
            log.Error($"MoveToStorageBayRollbackOrchestration Orchestration Failed with exception", ex);
            FireOnExceptionThrown(new OrchestrationException(this, $"MoveToStorageBayRollbackOrchestration Orchestration Failed with exception. | {ex.Message}"));
            return;
        }

        Status = OrchestratalStatus.Finished;
    }
}
