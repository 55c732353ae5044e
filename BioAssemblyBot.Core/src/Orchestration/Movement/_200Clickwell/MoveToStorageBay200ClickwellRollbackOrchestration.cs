/*
 * Rollback that brings the arm to a point straight above a storage bay, at the bay's orientation,
 * and then to the flip and home. The target is derived from the bay position before any motion.
 * The robot is then prepared, set to high speed and acceleration, and moved with GoInLocal.
 * Failures, including a move that reports false, are caught, logged and reported as a Faulted
 * status with an exception event.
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

public sealed class MoveToStorageBay200ClickwellRollbackOrchestration : ClickwellFlipRollbackOrchestration
{
    readonly ILog log = LogManager.GetLogger(typeof(MoveToStorageBayRollbackOrchestration));
    private readonly StorageBay bay;
    private readonly RobotPartArm arm;
    public MoveToStorageBay200ClickwellRollbackOrchestration(IRobotProvider robot, IPhysicalProvider physicalProvider, StorageBay bay, string name, RobotPartArm arm = default) : base(robot, physicalProvider, name)
    {
        this.bay = bay;
        this.arm = arm;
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
            // The log uses the raw bay number and the step text adds one, so bay 0 is shown as
            // '1'.
            log.InfoFormat($"Moving to Storage Bay '{bay.Number}'.");
            Robot.StepDescription = $"Moving to Storage Bay '{bay.Number + 1}'.";

            // Reading bay.Position here means a bay with no position throws before the robot is
            // prepared, and the run ends in the Faulted path.
            var arrivalPosition = bay.Position.XYZ;

            // The bay's U, V and W angles are packed into a Point3d so the orientation is passed
            // separately from the position.
            var arrivalPositionUvw = new Point3d(bay.Position.UVW.U, bay.Position.UVW.V, bay.Position.UVW.W);

            // The approach point keeps the bay's X and Y and lifts Z by the retrieve approach
            // distance: a bay at Z 40 with a distance of 30 gives Z 70.
            var approachPoint = new Point3d((double)arrivalPosition.X, (double)arrivalPosition.Y, arrivalPosition.Z + ReadOnlyCalibration.StorageBays.RetrieveApproachDistanceAbove);

            Robot.PrepareToMove();

            Robot.PowerHigh = Robot.Robot.GetAllowedPowerHighSetting();
            Robot.Speed = ReadOnlyCalibration.StorageBays.HighSpeed;
            Robot.Acceleration = ReadOnlyCalibration.StorageBays.HighAcceleration;
            // A false result throws, which skips the flip-and-home move.
            if (!Robot.GoInLocal(approachPoint, arrivalPositionUvw, 1, arm: arm))                throw new RobotException("Unable to move the bay points.");


            MoveToFlipAndHome(arm);

        }
        catch (Exception? ex)
        {
            // Status becomes Faulted and the return keeps Finished from being set. The error
            // reaches callers only through the exception event.
            Status = OrchestratalStatus.Faulted;
            log.Error("MoveToStorageBayRollbackOrchestration Orchestration Failed with exception", ex);
            FireOnExceptionThrown(new OrchestrationException(this, $"MoveToStorageBayRollbackOrchestration Orchestration Failed with exception. | {ex.Message}"));
            return;
        }

        Status = OrchestratalStatus.Finished;
    }
}
