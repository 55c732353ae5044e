/*
 * Undoes a move away from a storage bay. It returns above the bay, moves down into it, disengages
 * the quick connector and then lifts to the bay's approach height. After that it optionally goes
 * to the global safety position. The constructor builds a list of precondition checks and stores
 * it as read-only Requirements. These cover the robot, the provider, the bay and its position, a
 * mounted tool, a plate and the arm choice. Unlike the other storage-bay orchestrations, a failure
 * here is logged and raised as an OrchestrationException without sending an operator event.
 */
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Orchestration.Utilities;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Provider;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using static BioAssemblyBot.Core.Orchestration.Utilities.QuickConnectorHelper;

namespace BioAssemblyBot.Core.Orchestration.Movement
{
    /// <summary>
    /// Rolls back a move away from a storage bay: returns above the bay, moves into it, disengages the
    /// quick connector and then raises the toolhead to safety height.
    /// </summary>
    public sealed class MoveAwayStorageBayRollbackOrchestration : StorageBayOrchestration
    {
        private readonly StorageBay _storageBay;
        private readonly RobotPartArm _arm;

        private readonly ILog _log = LogManager.GetLogger(typeof(MoveAwayStorageBayRollbackOrchestration));

        /// <summary>
        /// The arm defaults to Righty. The requirement list accepts only Righty or Lefty, so
        /// passing All fails validation.
        /// </summary>
        public MoveAwayStorageBayRollbackOrchestration(IRobotProvider robot, IPhysicalProvider physicalProvider, StorageBay bay, string name, RobotPartArm arm = RobotPartArm.Righty) :
        base(robot, physicalProvider, name)
        {
            _storageBay = bay;
            _arm = arm;

            // Define the Preconditions ("requirements") for running this once, prior to execution.
            List<OrchestrationValidation> conditions = new List<OrchestrationValidation>
            {
                new OrchestrationValidation(() => robot != null, "Robot Instance is null"),
                new OrchestrationValidation(() => PhysicalProvider != null, "Physical Provider Instance is null"),
                // Doesn't have to be referenced or present but good to check we've not called with wrong signature
                new OrchestrationValidation(() => _storageBay != null, "Storage Bay reference is null"),
                new OrchestrationValidation(() => _storageBay.Type != StorageBayType.None, "Storage Bay Type is Invalid (None)"),
                new OrchestrationValidation(() => PhysicalProvider.Robot.CurrentTool() !=null, "No Tool Found on Robot"),
                new OrchestrationValidation(() => _storageBay.Position!=null, $"Bay Lacks Position - is this a plate in a bay?"),
                new OrchestrationValidation(() => PhysicalProvider.Plate != null, $"Physical Provider Lacks Plate - is this a plate in a bay?"),
                new OrchestrationValidation(() => !(_storageBay.Position?.XYZ?.X==0 && _storageBay.Position?.XYZ?.Y==0), $"Bay Position has 0 values in X and Y - is this a plate in a bay?"),
                new OrchestrationValidation(() => _arm == RobotPartArm.Righty || _arm == RobotPartArm.Lefty, $"Invalid arm used: {_arm}.")
            };

            Requirements = conditions.AsReadOnly(); // mark as immutable
        }

        public override void Execute()
        {
            Status = OrchestratalStatus.Executing;

            try
            {
                _log.Info(string.Format("Rolling Back to Away From Bay {0}", _storageBay.Number));
                Robot.StepDescription = string.Format("Rolling Back to Away From Bay {0}", _storageBay.Number + 1);

                // The bay position is captured before any motion. It is later used to work out the
                // lift height above this bay.
                Point3d finalPos = _storageBay.Position.XYZ;

                Robot.PrepareToMove();

                Robot.PowerHigh = Robot.Robot.GetAllowedPowerHighSetting();
                Robot.Speed = ReadOnlyCalibration.StorageBays.LowSpeed;
                Robot.Acceleration = ReadOnlyCalibration.StorageBays.LowAcceleration;

                if (ReadOnlyCalibration.StorageBays.TSlotConnectors)
                {
                    // The 8-channel pipette is rejected on T-slot positions before any move. A
                    // null tool does not match that type and passes this check.
                    Tool t = Robot.Robot.CurrentTool();
                    if (t?.ToolType == ToolType.AmbientPipette8Channel)
                    {
                        throw new NotSupportedException("Toolhead type " + (t!=null ? ToolTypeMethods.FriendlyName(t.ToolType) : null) + " is not supported on T-Slot positions!");
                    }
                    MoveAboveStorageBay(_storageBay, _arm);   
                }
                else
                {
                    throw new NotSupportedException("TSlotConnectors are only supported.");
                }

                // Go into bay
                if (!Robot.LinearMoveInLocal(_storageBay.Position.XYZ, 1, _arm))
                {
                    throw new RobotException("Error moving along clean path for rollback move to specific bay");
                }

                // The connector is disengaged while the toolhead sits at the bay position, before
                // any lift.
                DisengageQuickConnector(Robot, PhysicalProvider, false);

                // Go to safety height above the bay we're rolling back to
                var calStorageBays = ReadOnlyCalibration.StorageBays;
                // Keeps the bay's X and Y and raises Z by RetrieveApproachDistanceAbove. Example:
                // a bay at Z 100 with a distance of 50 gives a target Z of 150.
                Point3d safetyOfBayWeMoveFrom = new Point3d(finalPos.X, finalPos.Y, finalPos.Z + calStorageBays.RetrieveApproachDistanceAbove);
                // High speed and acceleration are used only for the lift, after the connector is
                // released in the bay.
                Robot.Speed = ReadOnlyCalibration.StorageBays.HighSpeed;
                Robot.Acceleration = ReadOnlyCalibration.StorageBays.HighAcceleration;
                if (!Robot.LinearMoveInLocal(
                    safetyOfBayWeMoveFrom,
                    1, _arm))
                {
                    throw new RobotException("Error moving to storage bay safety height");
                }

                // Best practice guidance is to raise toolhead to safety Z to protect toolhead and plate under it.
                if (ShouldRunMoveToSafetyInStorageBayRollback(_storageBay.Number) && !Robot.MoveToSafety(true, true))
                {
                    throw new RobotException("Error moving to safety");
                }

            }
            catch (Exception ex)
            {
                // Only a log entry and an OrchestrationException are produced here. No event is
                // sent, and the exception is not rethrown.
                Status = OrchestratalStatus.Faulted;
                _log.Error($"Error Running MoveAwayStorageBayRollback Orchestration", ex);
                FireOnExceptionThrown(new OrchestrationException(this, "Execution of MoveAwayStorageBayRollback Failed: " + ex.Message));
                return;
            }

            // Completion is the default status for the this step. upon reaching this point, the orchestration has succeeded.
            Status = OrchestratalStatus.Finished;
        }
    }
}
