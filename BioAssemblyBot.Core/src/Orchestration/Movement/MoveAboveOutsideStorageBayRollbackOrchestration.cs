using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Provider;
using CALBETOR.Core.Geometry;
using System;
using System.Collections.Generic;
using log4net;

namespace BioAssemblyBot.Core.Orchestration.Movement
{
    /// <summary>
    /// Rollback step for a storage bay. It prepares the robot and moves to safety when the bay
    /// requires it. It needs a KR6 robot that is homed and prepared.
    /// </summary>
    public sealed class MoveAboveOutsideStorageBayRollbackOrchestration : StorageBayOrchestration
    {
        /// <summary>
        /// Logger for this class.
        /// </summary>
        private readonly ILog log = LogManager.GetLogger(typeof(MoveAboveOutsideStorageBayRollbackOrchestration));
        private readonly StorageBay bay;
        /// <summary>
        /// Constructor which accepts a bot BabStorageBay.
        /// </summary>
        /// <param name="robot">The robot.</param>
        /// <param name="physicalProvider">The physical world the robot exists in, including BabStorageBays.</param>
        /// <param name="bay">The BabStorageBay to move to.</param>
        /// <param name="name">The name of the movement.</param>
        public MoveAboveOutsideStorageBayRollbackOrchestration(IRobotProvider robot, IPhysicalProvider physicalProvider, StorageBay bay, string name) : base(robot, physicalProvider, name)
        {
            Requirements = new List<OrchestrationValidation>
            {
                new OrchestrationValidation(()=> ReadOnlyCalibration.StorageBays.IsEnabled, "Storage bays are not enabled."),
                new OrchestrationValidation(() => robot.IsHomed, "The robot has not been homed."),
                new OrchestrationValidation(() => robot.IsReadyToMove, "The robot has not been prepared."),
                new OrchestrationValidation(() => !robot.DataAccessor.ForceNoMovementInWell, "No movement into bay is allowed."),
                new OrchestrationValidation(() => robot.Robot.RobotType == RobotType.KR6, "This requires a KR6.")
            }.AsReadOnly();
            this.bay = bay;
        }

        /// <summary>
        /// Turns power high on, speed and acceleration to storage bay settings.
        /// Moves to safety when the bay requires it.
        /// </summary>
        public override void Execute()
        {
            this.Status = OrchestratalStatus.Executing;

            try
            {
                log.Info($"Moving to bay {bay.Number}");
                Robot.StepDescription = $"Moving to bay {bay.Number + 1}";
                // PrepareToMove runs before any motion settings are applied.
                Robot.PrepareToMove();
                Robot.PowerHigh = Robot.Robot.GetAllowedPowerHighSetting();
                Robot.Speed = ReadOnlyCalibration.StorageBays.HighSpeed;
                Robot.Acceleration = ReadOnlyCalibration.StorageBays.HighAcceleration;

                // Whether to move to safety depends only on the bay number; when it is not needed,
                // this step only sets power and speed and then finishes.
                if (ShouldRunMoveToSafetyInStorageBayRollback(bay.Number))
                    if (!Robot.MoveToSafety(true, true))
                        throw new RobotException("Failed to move to safe position.");
            }
            catch (Exception e)
            {
                this.Status = OrchestratalStatus.Faulted;
                log.Error("Exception Thrown", e);
                FireOnExceptionThrown(new OrchestrationException(this, "Bay preparation failed. " + e.Message));
                return;
            }

            this.Status = OrchestratalStatus.Finished;
        }
    }
}
