/*
 * Rolls the robot back out of a given storage bay. It first goes to a point above the bay's
 * retrieve position, then runs the inherited safety route with both flags on. The constructor
 * publishes a fixed list of requirement checks. Execute catches any exception from either stage,
 * marks the orchestration Faulted, logs the error and raises an OrchestrationException.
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
    public class MoveToStorageBayRollback200Orchestration : MoveToSafetyRightSide200Orchestration
    {
        /// <summary>
        /// The bay to back out of. Its Number appears one-based in the step description.
        /// </summary>
        private readonly StorageBay _storageBay;

        public MoveToStorageBayRollback200Orchestration(IRobotProvider robot, IEventSender eventSender,
            IPhysicalProvider physicalProvider, IBioStorageBotController bioStorageBotController, IGantryController gantryController, IImagerController imagerController,
            StorageBay bay)
            : base(robot, eventSender, physicalProvider, bioStorageBotController, gantryController, imagerController, true, true)
        {
            _storageBay = bay;

            // Each entry pairs a condition with the message used for it. The last condition is
            // always true.
            var validations = new List<OrchestrationValidation>
            {
                new OrchestrationValidation(() => physicalProvider.Settings.BeamBreak.BeamBreakInstalled, Commands.Optics.BeamBreakSettingNotSupported),
                new OrchestrationValidation(() => robot.ToolPipetteExists, Commands.Robot.ToolPipetteExistsValidate),
                new OrchestrationValidation(() => robot.ToolPipetteIsPipetteTool, Commands.Robot.ToolPipetteIsPipetteToolValidate),
                new OrchestrationValidation(() => robot.ToolPipetteIsDropTool, Commands.Robot.ToolPipetteIsDropToolValidate),
                new OrchestrationValidation(() => !robot.GripperIsCurrentTool, Commands.Robot.GripperIsCurrentToolInverseValidate),
                new OrchestrationValidation(() => robot.GripperIsNotInstalled, Commands.Robot.GripperIsNotInstalledValidate),
                new OrchestrationValidation(() => true, Commands.Robot.StorageBayError)
            };
            // These requirements are exposed as a read-only wrapper over the list.
            Requirements = validations.AsReadOnly();
        }

        public override void Execute()
        {
            Status = OrchestratalStatus.Executing;
            try
            {
                // Move above storage bay
                var message = $"{Commands.Robot.MoveRetrieveAbove}{_storageBay.Number + 1}";
                // The same text is logged and shown as the robot's current step.
                Log.Info(message);
                Robot.StepDescription = message;

                var storageBayXYZ = _storageBay.Position.XYZ;
                var storageBayUVW = new Point3d(_storageBay.Position.UVW.U, _storageBay.Position.UVW.V, _storageBay.Position.UVW.W);
                // This keeps the bay's XY and raises Z by the retrieve approach distance. For
                // example, bay Z 50 with a distance of 30 gives Z 80.
                var aboveSafeStorageBayXYZ = new Point3d(storageBayXYZ.X,
                    storageBayXYZ.Y, storageBayXYZ.Z + ReadOnlyCalibration.StorageBays.RetrieveApproachDistanceAbove);

                // This motion runs at high speed and acceleration. The base route then switches to
                // low bay settings after its optional Z lift.
                Robot.PrepareToMove();
                Robot.PowerHigh = Robot.Robot.GetAllowedPowerHighSetting();

                Robot.Speed = ReadOnlyCalibration.StorageBays.HighSpeed;
                Robot.Acceleration = ReadOnlyCalibration.StorageBays.HighAcceleration;
                // The move uses the bay's own orientation, so the tool is aligned with the bay
                // before the base route starts.
                if (!Robot.GoInLocal(aboveSafeStorageBayXYZ, storageBayUVW))
                    throw new RobotException("failed to move retrieval point above");

                // A guard refusal in the base sets Faulted without throwing, so the catch block
                // below does not run for it. Base motion failures do throw and are caught here.
                base.Execute();
            }
            catch (Exception e)
            {
                // Every failure is reported three ways: Status is set to Faulted, the error is
                // logged, and the exception event is raised with the rollback error text in front
                // of the original message.
                Status = OrchestratalStatus.Faulted;
                Log.Error(Errors.Rollback.MoveToStorageBay, e);
                FireOnExceptionThrown(new OrchestrationException(this, Errors.Rollback.MoveToStorageBay + e.Message));
            }
        }
    }
}
