/*
 * Rollback for picking up a tool: the robot moves straight into a storage bay position, releases
 * the quick connector, and lifts straight up to the approach height. It then runs the inherited
 * safety route with both flags on. There is no catch in this class, so a failed move throws a
 * RobotException to the caller, as do base motion failures.
 */
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.GantryController;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Orchestration.Utilities;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Provider;
using BioAssemblyBot.Core.BioStorageBotController;
using BioAssemblyBot.Core.ImagerController;
using System.Collections.Generic;

using static BioAssemblyBot.Core.Orchestration.Components.Orchestration;

namespace BioAssemblyBot.Core.Orchestration.Movement._200
{
    public class PickUpToolRollback200Orchestration : MoveToSafetyRightSide200Orchestration
    {
        /// <summary>
        /// The bay whose position the robot moves into; its Number appears one-based in the step
        /// description.
        /// </summary>
        private readonly StorageBay _storageBay;

        public PickUpToolRollback200Orchestration(IRobotProvider robot, IEventSender eventSender,
            IPhysicalProvider physicalProvider, IBioStorageBotController bioStorageBotController, IGantryController gantryController, IImagerController imagerController,
            StorageBay bay)
            : base(robot, eventSender, physicalProvider, bioStorageBotController, gantryController, imagerController, true, true)
        {
            _storageBay = bay;

            // Each entry pairs a condition with its message, and the list ends with an always-true
            // entry. ToolPipetteExists is checked twice, each time with a different message.
            var validations = new List<OrchestrationValidation>
            {
                new OrchestrationValidation(() => robot.ToolPipetteExists, Commands.Robot.ToolPipetteExistsValidate),
                new OrchestrationValidation(() => robot.ToolPipetteIsPipetteTool, Commands.Robot.ToolPipetteIsPipetteToolValidate),
                new OrchestrationValidation(() => robot.ToolPipetteExists, Commands.Robot.ToolExistsValidate),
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

            var message = $"{Commands.Robot.PickUp}{_storageBay.Number + 1}";
            Log.Info(message);
            // The same text is logged and shown as the robot's current step.
            Robot.StepDescription = message;

            Robot.PrepareToMove();
            Robot.PowerHigh = Robot.Robot.GetAllowedPowerHighSetting();

            // The move goes straight to the bay's XYZ in a line and uses only the bay's position.
            if (!Robot.LinearMoveInLocal(_storageBay.Position.XYZ))
                throw new RobotException("Failed move to storage bay");

            // Disengaging happens at the bay position, after the robot has arrived and before it
            // leaves.
            QuickConnectorHelper.DisengageQuickConnector(Robot, PhysicalProvider, false);

            var point = new Point3d(
                _storageBay.Position.XYZ.X,
                _storageBay.Position.XYZ.Y,
                _storageBay.Position.XYZ.Z + ReadOnlyCalibration.StorageBays.RetrieveApproachDistanceAbove);

            if (!Robot.LinearMoveInLocal(point))
                throw new RobotException("failed to move retrieval point above");

            // The robot is now above the bay, and the base route continues from there to safety.
            base.Execute();
        }
    }
}
