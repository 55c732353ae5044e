/*
 * Rolls back a clickwell storage-bay step by sending the tool straight to the flip position and
 * then homing, with no bay-specific approach path; in this class the bay is used only for the log
 * and step text. Execute prepares the robot, sets high storage-bay speed and acceleration, and
 * calls the inherited MoveToFlipAndHome with the constructor's arm. Any exception from those moves
 * is logged and fired as an OrchestrationException and leaves the status Faulted; otherwise the
 * status ends Finished.
 */
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Provider;

using System;
using System.Collections.Generic;

using static BioAssemblyBot.Core.Orchestration.Components.Orchestration;

namespace BioAssemblyBot.Core.Orchestration.Movement._200Clickwell
{
    /// <summary>
    /// 200 clickwell rollback orchestration
    /// Moves the current tool to the flip position and then to safety
    /// </summary>
    public sealed class MoveAboveOutsideStorageBay200ClickwellRollbackOrchestration : ClickwellFlipRollbackOrchestration
    {
        /// <summary>
        /// This Log field hides any inherited Log for this class.
        /// </summary>
        private readonly StorageBay _storageBay;
        private readonly RobotPartArm _arm;
        private readonly IEventSender _eventSender;
        private readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(MoveAboveOutsideStorageBay200ClickwellRollbackOrchestration));
        /// <summary>
        /// The name comes from the caller and passes unchanged to the base. The arm defaults to
        /// Righty, so MoveToFlipAndHome skips its second flip pass as Righty unless Lefty is given.
        /// </summary>
        public MoveAboveOutsideStorageBay200ClickwellRollbackOrchestration(IRobotProvider robot, IEventSender eventSender,
            IPhysicalProvider physicalProvider, StorageBay bay,
            string name, RobotPartArm arm = RobotPartArm.Righty)
            : base(robot, physicalProvider, name)
        {
            _eventSender = eventSender;
            _storageBay = bay;
            _arm = arm;

            // Seven checks; the last three use constant true predicates, so their outcome never
            // depends on robot state.
            var validations = new List<OrchestrationValidation>
            {
                new OrchestrationValidation(()=>PhysicalProvider.Settings.BeamBreak.BeamBreakInstalled , Commands.Optics.BeamBreakSettingNotSupported),
                new OrchestrationValidation(()=>robot.ToolPipetteExists , Commands.Robot.ToolExistsValidate),
                new OrchestrationValidation(()=>robot.ToolPipetteIsDropTool , Commands.Robot.ToolPipetteIsDropToolValidate),
                new OrchestrationValidation(()=>robot.GripperIsNotInstalled , Commands.Robot.GripperIsNotInstalledValidate),
                new OrchestrationValidation(()=>true , Commands.Robot.StorageBayError),
                new OrchestrationValidation(()=>true , string.Format(Commands.Robot.MoveAboveOutside, _arm)),
                new OrchestrationValidation(()=>true , Commands.Robot.MoveToSafetyStackedFlip200)
            };
            Requirements = validations.AsReadOnly();
        }

        public override void Execute()
        {
            Status = OrchestratalStatus.Executing;
            try
            {
                // The log shows the zero-based bay number, while the step description adds 1 for
                // display.
                Log.Info($"MOVE TOOL ABOVE OUTSIDE STORAGE BAY#{_storageBay.Number}");
                Robot.StepDescription = $"MOVE TOOL ABOVE OUTSIDE STORAGE BAY#{_storageBay.Number + 1}";
                Robot.PrepareToMove();
                Robot.PowerHigh = Robot.Robot.GetAllowedPowerHighSetting();

                // Unlike the 200 tool-return rollback, no low-speed phase comes first, so the flip
                // move and homing start at high storage-bay speed and acceleration.
                Robot.Speed = ReadOnlyCalibration.StorageBays.HighSpeed;
                Robot.Acceleration = ReadOnlyCalibration.StorageBays.HighAcceleration;
                // MoveToFlipAndHome homes through the robot's MoveToSafety and not the storage-bay
                // safety path.
                MoveToFlipAndHome(_arm);
            }
            catch(Exception e)
            {
                // MoveToFlipAndHome throws RobotException when any of its moves reports failure;
                // that exception and any other from the steps above end here.
                Status = OrchestratalStatus.Faulted;
                Log.Error(Errors.Rollback.MoveAboveOutside, e);
                FireOnExceptionThrown(new OrchestrationException(this, Errors.Rollback.MoveAboveOutside + e.Message));
                // The return keeps Finished from overwriting Faulted.
                return;
            }
            // Reached only when MoveToFlipAndHome returned, which means each of its moves reported
            // success.
            Status = OrchestratalStatus.Finished;
        }
    }
}
