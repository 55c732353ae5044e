/*
 * Rolls back a failed tool return by lifting the chosen arm above the constructor's bay and then
 * outside it at low storage-bay speed. It then switches to high speed and hands over to the
 * inherited safety-move Execute, which homes the robot. Any exception on that path, including
 * those thrown by the inherited motion steps, becomes a Faulted status plus a fired
 * OrchestrationException. Refusals in the inherited position guards fault through status and an
 * Anomaly event without throwing.
 */
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.GantryController;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Orchestration.Utilities;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Provider;
using BioAssemblyBot.Core.BioStorageBotController;
using BioAssemblyBot.Core.ImagerController;
using System;
using System.Collections.Generic;
using static BioAssemblyBot.Core.Orchestration.Components.Orchestration;

namespace BioAssemblyBot.Core.Orchestration.Movement._200
{
    /// <summary>
    /// Backs out of a failed tool return by stepping the chosen arm above and then outside the bay
    /// before homing.
    /// </summary>
    public class ReturnToolRollback200Orchestration : MoveToSafetyRightSide200Orchestration
    {
        private readonly StorageBay _storageBay;
        private readonly RobotPartArm _robotArm;

        /// <summary>
        /// The two trailing true arguments make the inherited move call PrepareToMove a second time
        /// and run its final rotation and home moves, so both halves of the base path run for this
        /// rollback.
        /// </summary>
        public ReturnToolRollback200Orchestration(IRobotProvider robot, IEventSender eventSender,
            IPhysicalProvider physicalProvider, IBioStorageBotController bioStorageBotController, IGantryController gantryController, IImagerController imagerController,
            StorageBay bay, RobotPartArm arm = RobotPartArm.Righty)
            : base(robot, eventSender, physicalProvider, bioStorageBotController, gantryController, imagerController, true, true)
        {
            _storageBay = bay;
            _robotArm = arm;

            // Six checks read beam-break and tool state; the last two use constant true
            // predicates, so their outcome never depends on robot state.
            var validations = new List<OrchestrationValidation>
            {
                new OrchestrationValidation(() => physicalProvider.Settings.BeamBreak.BeamBreakInstalled, Commands.Optics.BeamBreakSettingNotSupported),
                new OrchestrationValidation(() => robot.ToolPipetteExists, Commands.Robot.ToolPipetteExistsValidate),
                new OrchestrationValidation(() => robot.ToolPipetteIsPipetteTool, Commands.Robot.ToolPipetteIsPipetteToolValidate),
                new OrchestrationValidation(() => robot.ToolPipetteIsDropTool, Commands.Robot.ToolPipetteIsDropToolValidate),
                new OrchestrationValidation(() => !robot.GripperIsCurrentTool, Commands.Robot.GripperIsCurrentToolInverseValidate),
                new OrchestrationValidation(() => robot.GripperIsNotInstalled, Commands.Robot.GripperIsNotInstalledValidate),
                new OrchestrationValidation(() => true, Commands.Robot.StorageBayError),
                new OrchestrationValidation(() => true, string.Format(Commands.Robot.RetrieveToolRollbackError, _robotArm))
            };
            Requirements = validations.AsReadOnly();
        }

        public override void Execute()
        {
            Status = OrchestratalStatus.Executing;
            try
            {
                // Number is zero-based, so a bay with Number 2 gives the ReturnAbove text followed
                // by 3.
                var message = $"{Commands.Robot.ReturnAbove}{_storageBay.Number + 1}";
                Log.Info(message);
                Robot.StepDescription = message;
                Robot.PrepareToMove();
                Robot.PowerHigh = Robot.Robot.GetAllowedPowerHighSetting();
                // Low speed is used near the bay; it is raised only after the arm is outside.
                Robot.Speed = ReadOnlyCalibration.StorageBays.LowSpeed;
                Robot.Acceleration = ReadOnlyCalibration.StorageBays.LowAcceleration;
                // Move above storage bay
                if (ReadOnlyCalibration.StorageBays.TSlotConnectors)
                {
                    // Above has to come before outside so the tool clears the bay vertically
                    // before it moves sideways.
                    MoveAboveStorageBay(_storageBay, _robotArm);
                    MoveOutsideStorageBay(_storageBay, _robotArm);
                }
                else
                {
                    // Without T-slot connectors the rollback stops before the above and outside
                    // moves, and the catch below turns this into a Faulted status.
                    throw new NotSupportedException("TSlotConnectors disabled is no longer supported");
                }
                // base.Execute sets low speed again before it moves near a bay.
                Robot.Speed = ReadOnlyCalibration.StorageBays.HighSpeed;
                Robot.Acceleration = ReadOnlyCalibration.StorageBays.HighAcceleration;
                // The inherited Execute reads the position again after the arm has left the bay,
                // so its storage-bay engagement check passes only if the outside move really
                // cleared that zone. It sets Finished itself, or Faulted on a refusal, without
                // throwing.
                base.Execute();
            }
            catch (Exception e)
            {
                // Failures from the above and outside moves and from the inherited motion steps
                // all land here; nothing follows the catch, so Faulted stays.
                Status = OrchestratalStatus.Faulted;
                Log.Error(Errors.Rollback.ReturnTool, e);
                FireOnExceptionThrown(new OrchestrationException(this, Errors.Rollback.ReturnTool + e.Message));
            }
        }
    }
}
