/*
 * Backs the mounted tool out of a storage bay and then lifts the robot clear. The tool is raised
 * above the bay and then moved outside it at the calibrated low speed and acceleration.
 * Acceleration is then raised to the high setting, and the robot may move to a safe height. The
 * constructor records its preconditions as Requirements: providers present, a non-negative bay
 * number, calibrated storage bays, a tool on the robot, and an arm other than None. Execute sets
 * Status to Executing, then Finished, or Faulted on any exception. Failures are reported through
 * FireOnExceptionThrown and are not rethrown.
 */
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Provider;
using System;
using System.Collections.Generic;

namespace BioAssemblyBot.Core.Orchestration.StorageBays
{
    public sealed class ReturnToolRollbackOrchestration : Movement.StorageBayOrchestration
    {
        private readonly StorageBay bay;
        /// <summary>
        /// Arm passed to the bay moves. The default None is accepted here but fails the last
        /// requirement.
        /// </summary>
        private readonly RobotPartArm arm;

        private readonly log4net.ILog logger = log4net.LogManager.GetLogger(typeof(ReturnToolRollbackOrchestration));

        public ReturnToolRollbackOrchestration(IRobotProvider robot, IPhysicalProvider physicalProvider,
            StorageBay bay, string name, RobotPartArm arm = RobotPartArm.None)
            : base(robot, physicalProvider, name)
        {
            this.bay = bay;
            this.arm = arm;

            // The lambdas are not evaluated here. They capture the arguments and are read later,
            // so the bay-number check repeats its null test to avoid a NullReferenceException when
            // bay is null.
            List<OrchestrationValidation> requirements = new List<OrchestrationValidation>()
            {
                new OrchestrationValidation(()=> robot != null, nameof(robot)),
                new OrchestrationValidation(()=> physicalProvider != null, nameof(physicalProvider)),
                new OrchestrationValidation(()=> bay != null, nameof(bay)),
                new OrchestrationValidation(()=> bay != null && bay.Number >=0, nameof(bay)),
                new OrchestrationValidation(()=> ReadOnlyCalibration!=null, nameof(ReadOnlyCalibration)),
                new OrchestrationValidation(()=> ReadOnlyCalibration.StorageBays.IsCalibrated, nameof(ReadOnlyCalibration.StorageBays.IsCalibrated)),
                new OrchestrationValidation(()=> robot.Robot.HasTool(false), nameof(robot.Robot.HasTool)),
                new OrchestrationValidation(()=> this.arm != RobotPartArm.None, $"Given value {arm} is not RobotPartArm.Lefty or RobotPartArm.Righty")
            };
            this.Requirements = requirements.AsReadOnly();
        }

        public override void Execute()
        {
            Status = OrchestratalStatus.Executing;
            try
            {
                // The log shows the zero-based bay number, while the step description shows Number
                // + 1. For example, bay 0 appears to the user as "Storage Bay 1".
                logger.Info($"Returning Tool to Storage Bay {bay.Number}");
                Robot.StepDescription = $"Returning Tool to Storage Bay {bay.Number + 1}";
                Robot.PrepareToMove();

                Robot.PowerHigh = Robot.Robot.GetAllowedPowerHighSetting();
                // Both movements inside the bay run at the calibrated low speed and low
                // acceleration.
                Robot.Speed = ReadOnlyCalibration.StorageBays.LowSpeed;
                Robot.Acceleration = ReadOnlyCalibration.StorageBays.LowAcceleration;

                // Only the T-slot connector design is handled. The other design throws, which ends
                // in the catch with Status Faulted.
                if (ReadOnlyCalibration.StorageBays.TSlotConnectors)
                {
                    Tool currentTool = Robot.Robot.CurrentTool();
                    // The 8-channel ambient pipette is rejected before any motion, so an
                    // unsupported tool never starts a partial move.
                    if (currentTool?.ToolType == ToolType.AmbientPipette8Channel)
                    {
                        throw new NotSupportedException("TSlotConnector 8 Gantry Ambient Bay V2 tools are not supported " +
                            $"( found {currentTool?.ToolType.FriendlyName()} ). Must handle Z as well as X to make this work." +
                            $"Should update {nameof(Tool)}.{nameof(Tool.PositionMatches)} to ignore any fields that" +
                            $"aren't used by the given tool - i.e. XI of XIYZ for a TSlotConnector8.");
                    }

                    // Order matters: the tool is raised above the bay before it is moved outside
                    // it.
                    MoveAboveStorageBay(bay,arm);
                    MoveOutsideStorageBay(bay,arm);
                }
                else
                {
                    throw new NotSupportedException($"Unexpected non-TSlotConnector design.");
                }

                // Only acceleration goes back to high. Speed stays at the low bay value for the
                // safety move.
                Robot.Acceleration = ReadOnlyCalibration.StorageBays.HighAcceleration;

                // && short-circuits, so MoveToSafety runs only when
                // ShouldRunMoveToSafetyInStorageBayRollback allows it for this bay. A false result
                // becomes a RobotException, which the catch turns into a fault.
                if (ShouldRunMoveToSafetyInStorageBayRollback(bay.Number)
                    && !Robot.MoveToSafety(safeHeight: true, isRelative: true))
                {
                    throw new RobotException("MoveToSafety Failed.");
                }

            }
            catch (Exception e)
            {
                // Any exception, including NotSupportedException, lands here. The early return
                // keeps Status at Faulted instead of Finished.
                Status = OrchestratalStatus.Faulted;
                Robot.StepDescription = $"Return to Storage Bay {bay.Number + 1} Ended with Error";
                logger.Warn($"ReturnToStorageBay with this.bay.Number:{this.bay.Number} did not finish because return tool failed:{e}");

                FireOnExceptionThrown(new OrchestrationException(this, "Failed because return tool failed: " + e.Message));
                return;
            }

            Status = OrchestratalStatus.Finished;
        }

    }
}
