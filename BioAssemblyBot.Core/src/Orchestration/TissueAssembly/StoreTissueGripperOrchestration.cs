/*
 * Puts the tool the robot is holding back into its storage bay. Execute blocks on an async
 * sequence and turns any fault into a log entry, an exception event and Faulted status. The
 * sequence loads the tissue assembly configuration and checks that the bay placement lies inside
 * the working area. It then asks the workstation for its status and stops unless the boat is idle
 * and aligned and no tool is being stored. After that the robot lifts to a safe height, travels
 * over the bay, descends, releases the quick connector and lifts away, confirming the tool is gone
 * before it reports success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using CALBETOR.Core.Geometry;

using Calbetor.Data.TissueAssembly;
using Calbetor.Hardware.TissueAssembly.Workstation;
using Calbetor.Hardware.TissueAssembly.Workstation.Models;

using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Orchestration.Utilities;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Provider;

using log4net;

namespace BioAssemblyBot.Core.Orchestration.TissueAssembly
{
    /// <summary>
    /// Orchestration that stores the tissue gripper in its storage bay
    /// </summary>
    public sealed class StoreTissueGripperOrchestration : Components.Orchestration
    {
        #region Fields 

        private readonly ILog log = LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);
        private readonly IRobotProvider robot;
        private readonly IPhysicalProvider physicalProvider;

        #endregion

        #region Constructors

        /// <summary>
        /// Parameterized Constructor.
        /// </summary>
        public StoreTissueGripperOrchestration(IRobotProvider robot, IPhysicalProvider physical)
        {
            this.robot = robot ?? throw new ArgumentNullException(nameof(robot));
            this.physicalProvider = physical ?? throw new ArgumentNullException(nameof(physical));
            // Two requirements are declared: the robot holds a tool, and that tool is the ambient
            // tissue gripper; each is paired with its message.
            Requirements = new List<OrchestrationValidation>
            {
                new OrchestrationValidation(HasTool, HasToolOrchestrationValidationMessage),
                new OrchestrationValidation(HasCorrectTool, HasCorrectToolOrchestrationValidationMessage)
            }.AsReadOnly();
        }

        #endregion

        #region Methods

        private const string HasToolOrchestrationValidationMessage = "The robot holds no tool.";
        private const string HasCorrectToolOrchestrationValidationMessage = "The robot does not hold the ambient tissue gripper.";

        /// <summary>
        /// The robot's tool coordinate space, as retrieving the gripper uses it.
        /// </summary>
        private const int RobotArmSingle = 1;

        /// <inheritdoc />
        public override void Execute()
        {
            try
            {
                this.robot.PrintState = PrintStates.Calibration;
                // Wait blocks until the sequence ends, and any exception from it arrives wrapped
                // in an AggregateException, which the handler below unwraps.
                StoreTissueGripperImplementation().Wait();
                this.robot.PrintState = PrintStates.Ready;
                this.robot.StepDescription = string.Empty;
                // Finished is set only when no exception escaped the sequence, after the print
                // state has been returned to Ready.
                this.Status = OrchestratalStatus.Finished;
            }
            catch (Exception e)
            {
                // The handler peels off nested aggregates so the log and the event carry the real
                // cause. For example, Aggregate(Aggregate(InvalidOperationException)) ends as the
                // InvalidOperationException.
                if (e is AggregateException ae)
                {
                    while (ae.InnerException is AggregateException e2)
                    {
                        ae = e2;
                    }
                    e = ae.InnerException;
                }
                var message = "Fault Message: " + e.Message;
                this.log.Error(message, e);
                // Listeners get only the message text; the full exception with its stack goes to
                // the log on the line above.
                this.FireOnExceptionThrown(new OrchestrationException(this, e.Message));
                this.Status = OrchestratalStatus.Faulted;
            }
        }

        #endregion

        #region Properties
        #endregion

        async Task StoreTissueGripperImplementation()
        {
            #region Parameter Validation and working area setup

            this.robot.StepDescription = "Storing the tissue gripper.";

            // The configuration is reloaded on each run, so edits to the bay placement or working
            // area apply to the next store.
            var configuration = await AutomatedTissueAssemblyConfiguration.LoadAsync(Paths.TissueAssembly);
            var workingArea = new TissueAssemblyWorkingArea(configuration.WorkingAreaMinPoint, configuration.WorkingAreaMaxPoint);

            var storageBayTissueGripperPlacement = configuration.StorageBayTissueGripperPlacement.XYZ;
            // The bay is checked before any motion or workstation call, so a bad configuration
            // fails without moving the arm.
            if (workingArea.IsOutside(storageBayTissueGripperPlacement))
            {
                throw new InvalidOperationException($"Unable to store tip gripper: Storage bay tip gripper placement {storageBayTissueGripperPlacement} outside of working area {workingArea}");
            }

            #endregion

            #region Prechecks

            this.log.Info($"Getting tissue assembly workstation status");
            var workstationClient = new TissueAssemblyWorkstationClient(new Uri(configuration.TissueAssemblyWorkstationServiceUri));
            // The three prechecks run in order and the first failure throws, so the message names
            // only the first problem found.
            var workstationStatus = await workstationClient.GetStatusAsync();
            if (workstationStatus.BoatState != TissueComponentBoatState.Idle)
            {
                throw new InvalidOperationException("Unable to store tip gripper: Tissue assembly workstation is busy");
            }
            if (workstationStatus.BoatPosition != TissueComponentBoatPosition.AlignedMain)
            {
                throw new InvalidOperationException("Unable to store tip gripper: Boat is in the way");
            }
            if (workstationStatus.IsStoringTool)
            {
                throw new InvalidOperationException("Unable to store tip gripper: Workstation is in the middle of storing a tool");
            }

            #endregion

            #region Implementation

            this.robot.StepDescription = string.Empty;

            this.robot.PrepareToMove();
            // PowerHigh is set from the robot's allowed low power setting before any motion in
            // this sequence.
            this.robot.PowerHigh = this.robot.Robot.GetAllowedPowerLowSetting();

            var startingPosition = this.robot.Position;
            // Throws if the arm starts outside the working area, because the moves below assume
            // they begin inside it.
            workingArea.ThrowIfOutside(startingPosition);

            MoveToSafeHeight(configuration.WorkingAreaMaxPoint);
            MoveToOverStorageBay(configuration.StorageBayTissueGripperPlacement);
            // The result is kept rather than thrown at once, so the next line still lifts the arm
            // out of the bay before a failure is reported.
            var success = MoveToInStorageBay(configuration.StorageBayTissueGripperPlacement);
            MoveToSafeHeight(configuration.WorkingAreaMaxPoint);

            if (!success)
            {
                // Reached when the tool is still detected after the drop timeout. The arm has
                // already been raised to safe height by then.
                throw new Exception("Store tissue gripper failed!");
            }

            #endregion
        }

        private void MoveToSafeHeight(Point3d safePosition)
        {
            this.robot.Speed = ReadOnlyCalibration.Default.Speed;
            this.robot.Acceleration = ReadOnlyCalibration.Default.Acceleration;

            var position = this.robot.GetFullPositionAsSixAxisPoint(RobotArmSingle);
            // Keeps the current X, Y and U, sets V to 0 and W to 180, and targets 2 below the
            // given Z. For example, a working area max Z of 300 gives a target Z of 298.
            var target = new SixAxisPoint(new Point3d(position.XYZ.X, position.XYZ.Y, safePosition.Z - 2), new PointUVW(position.UVW.U, 0, 180));

            this.robot.StepDescription = "Moving to a safe height position with tip gripper.";

            // WaitForStop after the move makes each step finish before the next speed or position
            // is read.
            this.robot.MoveInLocal(
                target.XYZ,
                target.UVW.ToPoint3d());
            this.robot.WaitForStop();

            this.robot.StepDescription = string.Empty;
        }

        /// <summary>
        /// Moves the robot to the center of the tip gripper storage bay.
        /// </summary>
        /// <remarks>
        /// XY Position comes from configuration. Z position is unchanged so it will be at whatever height
        /// the robot is currently at.
        /// </remarks>
        /// <param name="point">The destination point to move to. Only the X & Y are used.</param>
        private void MoveToOverStorageBay(SixAxisPoint point)
        {
            this.robot.Speed = ReadOnlyCalibration.Default.Speed;
            this.robot.Acceleration = ReadOnlyCalibration.Default.Acceleration;

            var position = this.robot.GetFullPositionAsSixAxisPoint(RobotArmSingle);
            // Z is taken from the current pose, so this leg is a horizontal move at safe height.
            // The orientation comes from the configured placement, so the tool turns to its bay
            // orientation before descending.
            var target = new Point3d(point.XYZ.X, point.XYZ.Y, position.XYZ.Z);

            this.robot.StepDescription = "Position the tip gripper to the center of the tip gripper storage bay.";

            this.robot.MoveInLocal(
                target,
                point.UVW.ToPoint3d());
            this.robot.WaitForStop();

            this.robot.StepDescription = string.Empty;
        }

        private bool MoveToInStorageBay(SixAxisPoint point)
        {
            this.robot.Speed = ReadOnlyCalibration.Default.Speed;
            this.robot.Acceleration = ReadOnlyCalibration.Default.Acceleration;

            this.robot.StepDescription = "Inserting the tissue gripper into the tissue gripper storage bay.";

            // X and Y already match the bay, so moving to the full configured pose is in effect a
            // straight descent into the bay.
            this.robot.MoveInLocal(
                point.XYZ,
                point.UVW.ToPoint3d());
            this.robot.WaitForStop();
            // The connector is released only after the robot has stopped at the bay pose, so the
            // tool is let go while in place.
            QuickConnectorHelper.DisengageQuickConnector(this.robot, this.physicalProvider);

            // A relative move of 3 along Z lifts the released connector off the parked tool.
            this.robot.LinearRelativeMoveInLocal(RobotArmSingle, 0, 0, 3);
            this.robot.WaitForStop();

            // Wait until confident the harware is in the new position as expected
            var start = DateTime.Now;
            // Polls HasTool in a tight loop until it clears or DropToolTimeout milliseconds pass.
            // Either way the loop ends, and the result is read again below.
            while (this.robot.Robot.HasTool())
            {
                if (DateTime.Now.Subtract(start).TotalMilliseconds >= this.robot.Robot.DropToolTimeout)
                {
                    break;
                }
                continue;
            }

            this.robot.StepDescription = string.Empty;

            // HasTool is queried once more, so a timeout with the tool still detected returns
            // false and makes the sequence throw.
            return !this.robot.Robot.HasTool();
        }
        /// <summary>
        /// Validates that the orchestration has an instrument.
        /// </summary>
        private bool HasTool() => this.robot.Robot.HasTool();
        /// <summary>
        /// Validates that the orchestration has an instrument required.
        /// </summary>
        private bool HasCorrectTool() => this.robot.Robot.CurrentTool()?.ToolType == ToolType.AmbientTissueGripper;
    }

}
