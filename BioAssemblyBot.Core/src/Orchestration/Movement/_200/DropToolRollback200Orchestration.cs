/*
 * Returns the robot to a safe state after a tool drop at a storage bay. If a tool is still
 * attached, the quick connector is released, the arm makes a small relative move, and the tool
 * check runs again, so a tool that did not let go stops the run. The arm then travels at high
 * speed to an approach point above the bay's stored position, using the bay's orientation. The
 * inherited safety move finishes the path from there. Any exception marks the orchestration
 * Faulted and is reported through the exception event rather than thrown.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.BioStorageBotController;
using BioAssemblyBot.Core.GantryController;
using BioAssemblyBot.Core.ImagerController;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Orchestration.Utilities;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Provider;

#endregion

namespace BioAssemblyBot.Core.Orchestration.Movement._200
{
    public class DropToolRollback200Orchestration : MoveToSafetyRightSide200Orchestration
    {
        private readonly StorageBay _bay;

        public DropToolRollback200Orchestration(IRobotProvider robot, IEventSender eventSender, IPhysicalProvider physicalProvider, IBioStorageBotController bioStorageBotController, IGantryController gantryController, IImagerController imagerController, StorageBay bay) : base(robot, eventSender, physicalProvider, bioStorageBotController, gantryController, imagerController, true, true)
        {
            this._bay = bay;
            // The checks are lambdas, so they read the providers when the requirements are
            // evaluated, not when this constructor runs.
            var requirements = new List<OrchestrationValidation>
            {
                new OrchestrationValidation(() => Robot != null, "Robot provider is not set."),
                new OrchestrationValidation(() => PhysicalProvider != null, "Physical provider is not set."),
                new OrchestrationValidation(() => PhysicalProvider.StorageBays != null, "Physical provider storageBays is not set."),
                new OrchestrationValidation(() => eventSender != null, "eventSender is not set."),
                new OrchestrationValidation(() => BioStorageBotController != null, "BioStorageBotController provider is not set."),
                new OrchestrationValidation(() => GantryController != null, "GantryController provider is not set."),
                new OrchestrationValidation(() => ImagerController != null, "ImagerController provider is not set.")
            };
            Requirements = requirements.AsReadOnly();
        }

        public override void Execute()
        {
            this.Status = OrchestratalStatus.Executing;
            try
            {
                Log.Info(string.Format("Returning Tool from Bay {0}", this._bay.Number));
                // The step description shows the bay one-based, so bay 0 appears as Bay 1.
                Robot.StepDescription = string.Format("Returning Tool from Bay {0}", this._bay.Number + 1);

                if (PhysicalProvider.Robot.HasTool())
                {
                    QuickConnectorHelper.DisengageQuickConnector(Robot, PhysicalProvider);
                    if (!Robot.LinearRelativeMoveInLocal(1, 0, 0, 3, 0, 0, 0, 0, 0, 0))
                    {
                        throw new RobotException("Cannot drop tool at the position.");
                    }
                    // Checking again after moving away confirms the tool stayed in the bay; if it
                    // is still on the arm, the run is aborted.
                    if (PhysicalProvider.Robot.HasTool())
                    {
                        throw new RobotException("Cannot drop tool at the position.");
                    }
                }

                //Go to Storage Bay
                Point3d toolXYZ = this._bay.Position.XYZ;
                Point3d toolUVW = new Point3d(this._bay.Position.UVW.U, this._bay.Position.UVW.V, this._bay.Position.UVW.W);
                // The approach point keeps the bay's X and Y and raises Z by the calibrated
                // distance, e.g. bay Z 100 plus a distance of 50 gives 150.
                Point3d approach = new Point3d(toolXYZ.X, toolXYZ.Y, toolXYZ.Z + ReadOnlyCalibration.StorageBays.RetrieveApproachDistanceAbove);
                
                Robot.PrepareToMove();
                Robot.PowerHigh = Robot.Robot.GetAllowedPowerHighSetting();
                Robot.Speed = ReadOnlyCalibration.StorageBays.HighSpeed;
                Robot.Acceleration = ReadOnlyCalibration.StorageBays.HighAcceleration;
                if (!Robot.GoInLocal(approach, toolUVW))
                {
                    throw new RobotException("Error Going to Storage Bay.");
                }
                // The base orchestration continues from the approach point; Finished is set below
                // only if it returns without throwing.
                base.Execute();
            }
            catch (Exception ex)
            {
                this.Status = OrchestratalStatus.Faulted;
                Log.Error("Error in Initialization.", ex);
                this.FireOnExceptionThrown(new OrchestrationException(this, "There is an exception during execution (200 Orchestration). " + ex.Message));
                // Returning here keeps the Faulted status from being overwritten by Finished.
                return;
            }
            this.Status = OrchestratalStatus.Finished;
        }
    }
}
