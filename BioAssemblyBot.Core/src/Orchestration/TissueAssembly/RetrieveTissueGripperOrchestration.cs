using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Orchestration.Utilities;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Provider;
using log4net;
using Calbetor.Data.TissueAssembly;
using Paths = BioAssemblyBot.Core.Paths;
using Calbetor.Hardware.TissueAssembly.Workstation;
using Calbetor.Hardware.TissueAssembly.Workstation.Models;

namespace BioAssemblyBot.Core.Orchestration.TissueAssembly
{
    /// <summary>
    /// Retrieves the tissue gripper from the storage bay.
    /// </summary>
    public sealed class RetrieveTissueGripperOrchestration : Components.Orchestration
    {
        private readonly ILog log = LogManager.GetLogger(typeof(RetrieveTissueGripperOrchestration));

        
        private readonly IRobotProvider robot;
        private readonly IPhysicalProvider physical;

        /// <summary>
        /// Ctor
        /// </summary>
        public RetrieveTissueGripperOrchestration(IRobotProvider robot, IPhysicalProvider physical)
        {
            this.robot = robot ?? throw new ArgumentNullException(nameof(robot));
            this.physical = physical ?? throw new ArgumentNullException(nameof(physical));

            // setup validation before executing!
            this.Requirements = new List<OrchestrationValidation>()
                                {
                                    new OrchestrationValidation(this.ValidateToolPopulatedWhenRetrieving, "No ambient tissue gripper detached.")
                                }.AsReadOnly();
        }


        /// <inheritdoc/>
        public override void Execute()
        {
            try
            {
                this.robot.PrintState = PrintStates.Calibration;
                this.ExecuteAsync().Wait();
                // Ready is set only on success; on failure the print state stays at Calibration.
                this.robot.PrintState = PrintStates.Ready;
                this.robot.StepDescription = string.Empty;
                this.Status = OrchestratalStatus.Finished;
            }
            catch (Exception ex)
            {
                if (ex is AggregateException aex)
                {
                    while (aex.InnerException is AggregateException aexInner)
                    {
                        aex = aexInner;
                    }

                    ex = aex.InnerException;
                }

                var logMessage = $"Failed to execute orchestration. Reason: {ex.Message}";
                this.log.Error(logMessage, ex);
                FireOnExceptionThrown(new OrchestrationException(this, ex.Message));
                this.Status = OrchestratalStatus.Faulted;
            }
        }

        /// <summary>
        /// Picks the tissue gripper up from the storage bay.
        /// </summary>
        private async Task ExecuteAsync()
        {
            this.robot.StepDescription = "Loading config.";
            var config = await AutomatedTissueAssemblyConfiguration.LoadAsync(Paths.TissueAssembly);
            var tissueAssemblyWorkingArea = new TissueAssemblyWorkingArea(config.WorkingAreaMinPoint, config.WorkingAreaMaxPoint);
            var storagePlacement = config.StorageBayTissueGripperPlacement.XYZ;

            // safety check
            if (tissueAssemblyWorkingArea.IsOutside(storagePlacement))
                throw new InvalidOperationException($"Attempting to place in a position outside of the tissue assembly working area! (position = {storagePlacement}, tissueAssemblyWorkingArea = {tissueAssemblyWorkingArea})");

            // check whether we have a valid configuration with pickup position(s) before moving
            this.log.Info("Determining tissue assembly workstation status...");
            var tissueAssemblyWorkstationClient = new TissueAssemblyWorkstationClient(new Uri(config.TissueAssemblyWorkstationServiceUri));
            var status = await tissueAssemblyWorkstationClient.GetStatusAsync();

            // should only proceed if there is a loaded reagent boat in the waste bay
            if (status.BoatState != TissueComponentBoatState.Loaded)
                throw new InvalidOperationException("Invalid reagent boat state.");

            if (status.BoatPosition != TissueComponentBoatPosition.WasteBay)
                throw new InvalidOperationException("Must be positioned over the waste bay before attempting to store a tool.");

            // The workstation must record a stored tool, and that tool must be the ambient tissue
            // gripper, or the pickup would engage nothing or the wrong tool.
            if (!status.IsStoringTool)
                throw new InvalidOperationException("Attempting to retrieve the tool but tool storage state was unexpected. Please run the tool again!");

            if (status.StoredToolType != TissueAssemblyStorageBayToolType.AmbientTissueGripper)
                throw new InvalidOperationException("Attempting to retrieve a tool but unexpected storage bay tool type was persisted. Manual correction required before proceeding.");

            this.robot.StepDescription = string.Empty;

            this.robot.PrepareToMove();
            this.robot.PowerHigh = this.robot.Robot.GetAllowedPowerLowSetting();

            // determining safe zone
            Point3d currentPosition = this.robot.Position;
            // The current position must be inside the working area before the first move.
            tissueAssemblyWorkingArea.ThrowIfOutside(currentPosition);

            // move robot to safe z height and b = 0
            this.MoveToSafeHeight(config.WorkingAreaMaxPoint);

            // move to just above where we want to end up
            this.MoveJustAbove(storagePlacement);

            // go ahead and move the axis
            bool isSuccess = this.MoveAndEngage(config.StorageBayTissueGripperPlacement);

            // then after (whether we successfully engaged or not) move back to safe height
            this.MoveToSafeHeight(config.WorkingAreaMaxPoint);

            // this means that the retreive succeeded
            if (isSuccess)
            {
                return;
            }
            else
            {
                // Failure to engage is reported only after the arm has returned to safe height.
                throw new Exception("Failed to determine tissue gripper attachment status! Write down last known position of tissue assembly before proceeding.");
            }
        }

        /// <summary>
        /// Move the axis back to safe height
        /// </summary>
        /// <param name="position"></param>
        private void MoveToSafeHeight(Point3d position)
        {
            // set the speed for safety first
            this.robot.Speed = ReadOnlyCalibration.Default.Speed;
            this.robot.Acceleration = ReadOnlyCalibration.Default.Acceleration;

            // get current position
            SixAxisPoint currentPosition = this.robot.GetFullPositionAsSixAxisPoint(1);

            // simple move
            SixAxisPoint safePosition = new SixAxisPoint(new Point3d(currentPosition.XYZ.X, currentPosition.XYZ.Y, position.Z - 2), currentPosition.UVW);

            this.robot.StepDescription = "Moving axis to safe height.";
            this.robot.MoveInLocal(safePosition.XYZ, safePosition.UVW.ToPoint3d(), 1);
            this.robot.WaitForStop();

            this.robot.StepDescription = string.Empty;
        }

        /// <summary>
        /// move just above storage placement
        /// </summary>
        /// <param name="position"></param>
        private void MoveJustAbove(Point3d position)
        {
            // set the speed for safety first
            this.robot.Speed = ReadOnlyCalibration.Default.Speed;
            this.robot.Acceleration = ReadOnlyCalibration.Default.Acceleration;

            // lets get our current position first
            SixAxisPoint currentPosition = this.robot.GetFullPositionAsSixAxisPoint(1);

            // Keeps the current height and orientation and moves only X and Y, so the descent into
            // the bay is purely vertical.
            SixAxisPoint safePosition = new SixAxisPoint(new Point3d(position.X, position.Y, currentPosition.XYZ.Z), currentPosition.UVW);

            this.robot.StepDescription = "Moving position just above storage placement.";
            this.robot.MoveInLocal(safePosition.XYZ, safePosition.UVW.ToPoint3d(), 1);
            this.robot.WaitForStop();

            this.robot.StepDescription = string.Empty;

            // just before we move down, disengage
            QuickConnectorHelper.DisengageQuickConnector(this.robot, this.physical);
        }

        /// <summary>
        /// Move the axis into place and determine if the quick connector actually engaged 
        /// </summary>
        private bool MoveAndEngage(SixAxisPoint position)
        {
            // set the speed for safety first
            this.robot.Speed = ReadOnlyCalibration.Default.Speed;
            this.robot.Acceleration = ReadOnlyCalibration.Default.Acceleration;

            // Unlike the other moves, this descent runs at normal speed rather than low speed.
            this.robot.StepDescription = $"Precisely moving to storage position {position}";
            this.robot.MoveInLocal(position.XYZ, position.UVW.ToPoint3d(), 1);
            this.robot.WaitForStop();

            // try to engage - we are not blowing off or doing a double sequence here...
            QuickConnectorHelper.EngageQuickConnector(this.robot, this.physical);

            // check if we attached a tool - either the bead dispense or tissue gripper - this tells us what to do
            var toolProfile = this.robot.Robot.CurrentTool(true);

            // flag for if we need to clean up
            bool successful = false;

            // When no tool is found, this block and the else branch below both run, so the
            // connector is disengaged twice.
            if (toolProfile == null)
            {
                // nothing so disengage.  leave its just sitting there...
                this.robot.StepDescription = "No tool found, disengaging axis.";

                // just before we move down, disengage
                QuickConnectorHelper.DisengageQuickConnector(this.robot, this.physical);
            }

            // Success requires exactly the ambient tissue gripper; a different tool is released
            // and reported as a failure.
            if (toolProfile?.ToolType == ToolType.AmbientTissueGripper)
            {
                // we cool
                successful = true;
            }
            else
            {
                // we are holding something else so just disengage...
                this.robot.StepDescription = "No tool found, disengaging axis.";

                // just before we move down, disengage
                QuickConnectorHelper.DisengageQuickConnector(this.robot, this.physical);
            }

            this.robot.StepDescription = string.Empty;

            // either detach with tool or without it, we are disengaged and successfully positioned back in safe zone
            return successful;
        }

        /// <summary>
        /// Only allow retrieval if you dont think you have a tool already!
        /// </summary>
        /// <returns></returns>
        private bool ValidateToolPopulatedWhenRetrieving()
        {
            // Returns false when a tool is already attached, which blocks retrieval.
            return !this.robot.Robot.HasTool(true);
        }
    }
}
