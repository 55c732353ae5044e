using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Provider;
using log4net;
using System;

namespace BioAssemblyBot.Core.Orchestration.StorageBays
{
    /// <summary>
    /// Store the current tool into the specified <see cref="StorageBay"/> during a rollback operation.
    /// </summary>
    /// <remarks>
    /// There are minor differences between this orchestration and a standard <see cref="DropToolOrchestration"/>:
    /// (1) this orchestration does not lift the robot to the retrieve position,
    /// (2) the destination is the storage bay position, not the retrieve position.
    /// 
    /// The forfeited retrieve position move is not mandatory, and ensures timely completion of Remove Tool if an error occurs.
    /// Now that ALS-200 is implemented, rollbacks containing Remove Tool will no longer call FaultTheSystem(), meaning the rollback CSV is fully processed.
    /// Note that the SafeCollDetoursAndOffsets CSVs still segment each step-to-step movement in the Z-axis, a remnant from legacy code (HPES-5909).
    /// </remarks>
    public sealed class DropToolRollbackOrchestration : Movement.StorageBayOrchestration
    {
        private readonly ILog _log = LogManager.GetLogger(typeof(DropToolRollbackOrchestration));
        private readonly StorageBay _storageBay;

        public DropToolRollbackOrchestration(IRobotProvider robot, IPhysicalProvider physicalProvider, StorageBay bay, string name)
        : base(robot, physicalProvider, name)
        {
            _storageBay = bay;

            // Orchestration Requirements //
            var _requirements = new System.Collections.Generic.List<OrchestrationValidation>
            {
                new OrchestrationValidation( () =>  Robot != null, "Robot hardware is not initialized"),
                new OrchestrationValidation( () =>  Robot.IsConnected, "Robot is not connected"),
                new OrchestrationValidation( () =>  Robot.Status != Provider.GeneralHardwareStatus.Disabled, "Robot is disabled"),
                new OrchestrationValidation( () =>  Robot.Status != Provider.GeneralHardwareStatus.Faulted, "Robot is faulted"),
                new OrchestrationValidation( () =>  Robot.IsClientRequestedResuming(), $"{ nameof(DropToolRollbackOrchestration)} orchestration requires the request of robot resume is not set by client"),
                new OrchestrationValidation( () =>  !Robot.IsClientRequestedPause(), $"{ nameof(DropToolRollbackOrchestration)} orchestration requires the request of robot pause is not set by client"),
                new OrchestrationValidation( () =>  Robot.IsClientRequestedMove(), $"{ nameof(DropToolRollbackOrchestration)} orchestration requires the request of robot move is set by client"),
                new OrchestrationValidation( () =>  ( Robot.Status == Provider.GeneralHardwareStatus.Idle || Robot.Status == Provider.GeneralHardwareStatus.RetrySucceeded ), "Robot is not ready to move or has not been homed")
            };
            Requirements = _requirements.AsReadOnly();
        }

        public override void Execute()
        {
            Status = OrchestratalStatus.Executing;

            try
            {
                _log.Info($"Dropping tool in storage bay {_storageBay.Number} (rolling back)...");

                Robot.StepDescription = $"Dropping tool in storage bay {_storageBay.Number + 1} (rolling back)...";

                // Disengaging is skipped when no tool is held, so a rollback after a partial drop
                // still moves to the bay.
                if (PhysicalProvider.Robot.HasTool())
                {
                    // Lights and single-cell power are not turned off here, unlike the normal
                    // drop.
                    Utilities.QuickConnectorHelper.DisengageQuickConnector(Robot, PhysicalProvider);

                    // Same 3 mm local Z lift as the normal drop; a failed move raises the message
                    // "Robot still has tool" even though the tool was not checked yet.
                    if (!Robot.LinearRelativeMoveInLocal(1, 0, 0, 3, 0, 0, 0, 0, 0, 0))
                    {
                        throw new RobotException($"Aborting DropToolOrchestration: Robot still has tool");
                    }

                    // Checked once with no polling, so a sensor that updates late aborts the
                    // rollback.
                    if (PhysicalProvider.Robot.HasTool())
                    {
                        throw new RobotException($"Aborting DropToolOrchestration: Robot still has tool");
                    }
                }

                var storageBayPosition = _storageBay.Position.XYZ;
                // Bay angles are passed too, so GoInLocal restores the bay orientation as well as
                // the position above it.
                var storageBayAngles = new Point3d(_storageBay.Position.UVW.U, _storageBay.Position.UVW.V, _storageBay.Position.UVW.W);

                var storageBayPositionAbove = new Point3d(storageBayPosition.X, storageBayPosition.Y, storageBayPosition.Z + ReadOnlyCalibration.StorageBays.RetrieveApproachDistanceAbove);

                // PrepareToMove runs before the motion settings and GoInLocal; the normal drop
                // does not call it.
                Robot.PrepareToMove();
                Robot.PowerHigh = Robot.Robot.GetAllowedPowerHighSetting();
                Robot.Speed = ReadOnlyCalibration.StorageBays.HighSpeed;
                Robot.Acceleration = ReadOnlyCalibration.StorageBays.HighAcceleration;
                // Moves to the point RetrieveApproachDistanceAbove over the bay, the same target
                // as the normal drop, through a point-to-point move instead of a linear one.
                if (!Robot.GoInLocal(storageBayPositionAbove, storageBayAngles, 1, null, null, null, null, RobotPartArm.All, null))
                {
                    throw new RobotException($"Aborting DropToolOrchestration: Cannot perform movement to Place Tool Above Storage Bay");
                }

                // The safety move runs only when the shown check allows it for this bay number;
                // otherwise the robot stays above the bay.
                if (ShouldRunMoveToSafetyInStorageBayRollback(_storageBay.Number))
                {
                    // ALS-217: move to Safety height before closing the tool gripper to prevent tip contact with the storage bay, 
                    // but only when rolling back the source storage bay, and not rolling back step 0 from TransferTool.
                    if (!Robot.MoveToSafety(ignoreTool: true))
                    {
                        throw new RobotException($"Aborting DropToolOrchestration: Cannot perform movement to Safety");
                    }
                }
            }
            catch (Exception ex)
            {
                Status = OrchestratalStatus.Faulted;
                // Rollback logs at Error level and sends no event through an event sender, unlike
                // the Warn log and event in the normal drop.
                _log.Error("Exception during drop tool orchestration.", ex);
                FireOnExceptionThrown(new OrchestrationException(this, $"Exception during drop tool orchestration: " + ex.Message));
                return;
            }

            Status = OrchestratalStatus.Finished;
        }
    }
}
