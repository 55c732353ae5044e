/*
 * Puts a tool back into its bay after a pickup has to be undone. The constructor registers
 * requirements for the providers, the bay, its calibration and a real arm. Execute then moves down
 * onto the bay and releases the quick connector while keeping a record of the held tool. It checks
 * that tool's type, lifts to the approach height and leaves the bay area. It finishes at high
 * speed, moving to the safety position for bays where the base class asks for it. Any exception
 * sets Faulted and raises OnExceptionThrown rather than propagating.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Orchestration.Movement;
using BioAssemblyBot.Core.Orchestration.Utilities;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Provider;
using log4net;
using BioAssemblyBot.Core.Calibration;

namespace BioAssemblyBot.Core.Orchestration.StorageBays
{
    public class PickUpToolRollbackOrchestration : StorageBayOrchestration
    {
        private readonly ILog m_Log = LogManager.GetLogger(typeof(PickUpToolRollbackOrchestration));

        private readonly StorageBay m_StorageBay;
        private readonly RobotPartArm m_Arm;

        public PickUpToolRollbackOrchestration(IRobotProvider robot, IPhysicalProvider physicalProvider, StorageBay bay, string name, RobotPartArm arm = RobotPartArm.None) 
            : base(robot, physicalProvider, name)
        {
            #region Requirements

            // The fields are assigned before the requirement list because several validations read
            // m_StorageBay and m_Arm through their lambdas.
            m_StorageBay = bay;
            m_Arm = arm;

            // Each validation is a lambda, so nothing here runs at construction; the checks are
            // evaluated whenever the base class consults Requirements.
            var requirements = new List<OrchestrationValidation>() {

                #region [Requirements : PhysicalProvider]

                new OrchestrationValidation(() =>  robot != null, $"Engine of type {typeof(IRobotProvider)} required."),
                new OrchestrationValidation(() =>  physicalProvider != null, $"Provider of type { typeof(IPhysicalProvider)} required."),
                new OrchestrationValidation(() =>  physicalProvider.StorageBays.Any(a => a.Number == bay.Number), $"Bay of type {typeof(StorageBay)} required."),
                new OrchestrationValidation(() =>  ReadOnlyCalibration != null, $"Provider of type { typeof(CalibrationValues)} required."),
                new OrchestrationValidation(() => ReadOnlyCalibration.StorageBays.IsCalibrated, $"Storage bay of type { typeof(StorageBayCalibration)} required."),

                #endregion

                new OrchestrationValidation(() =>  m_StorageBay != null, $"StorageBay of type {typeof(StorageBay)} required."),
                new OrchestrationValidation(() =>  m_StorageBay.Number >= 0, $"StorageBay of type {typeof(StorageBay)} required."),
                new OrchestrationValidation(() =>  m_Arm != RobotPartArm.None, $"Robot has no tool in the {m_Arm} gripper."),
            };
            // Exposing the list read-only keeps callers from adding or removing checks after
            // construction.
            Requirements = requirements.AsReadOnly();

            #endregion
        }

        /// <inheritdoc />
        public override void Execute()
        {
            Status = OrchestratalStatus.Executing;

            try
            {
                // Log the event
                m_Log.Info($"Retrieve tool at {m_StorageBay.Number} position.");

                // Update the robot actions
                Robot.StepDescription = $"Collect Tool {m_StorageBay.Number + 1}";

                // Prepare to move
                Robot.PrepareToMove();

                // Recommended wait between power adjust
                Robot.PowerHigh = Robot.Robot.GetAllowedPowerHighSetting();



                // The bay's calibrated position is both the drop target and the base for the lift
                // point computed after disengaging.
                Point3d xyz = m_StorageBay.Position.XYZ;
                // The arm must reach the bay position before the connector is released, otherwise
                // the tool would be let go above or beside the bay.
                if (!Robot.LinearMoveInLocal(xyz, 1, m_Arm))
                {
                    throw new RobotException("Some problem returning the tool, there is interference with the defined path of motion.");
                }

                // The tool is read before disengaging, so it records what the arm held even if the
                // robot stops reporting it once released.
                Tool manageTool = PhysicalProvider.Robot.CurrentTool(true);

                QuickConnectorHelper.DisengageQuickConnector(Robot, PhysicalProvider);

                // Also validation as final check that we have the right kind of tool here
                if (manageTool != null)
                {
                    // A null tool skips this check, so the rollback still completes when no tool
                    // was reported; with a tool, a type that does not suit the bay aborts the
                    // rollback after it has been released.
                    if (!m_StorageBay.IsAppropriateToolType(manageTool.ToolType, out var explanation))
                    {
                        throw new RobotException(explanation);
                    }
                }

                // A bit of insulation against bad calibration / deck position in event
                if (ReadOnlyCalibration.StorageBays.TSlotConnectors)
                {
                    // Same lift as the pickup: X and Y unchanged, Z raised by the ambient
                    // approach/depart distance, which takes the arm clear of the bay now that it
                    // is empty.
                    Point3d p1 = new Point3d(xyz.X, xyz.Y, 
                        xyz.Z + ReadOnlyCalibration.StorageBays.AmbientToolApproachDepartVerticalDistance);

                    if (!Robot.LinearMoveInLocal(p1, 1, m_Arm))
                    {
                        throw new RobotException("Some problem moving disengaging...");
                    }
                }
                else
                {
                    throw new NotSupportedException($"Only the T-Slot connector logic of tool changing is supported.");
                }

                // Move to safe space
                if (ReadOnlyCalibration.StorageBays.TSlotConnectors)
                {
                    // MoveOutsideStorageBay comes from StorageBayOrchestration and uses this bay
                    // and arm to leave the bay area after the lift.
                    MoveOutsideStorageBay(m_StorageBay, m_Arm);
                }
                else
                {
                    throw new NotSupportedException($"Only the T-Slot connector logic of tool changing is supported.");
                }

                // Set higher speed
                Robot.Speed = ReadOnlyCalibration.StorageBays.HighSpeed;
                // Speed and acceleration are raised only after the arm has left the bay, so the
                // moves inside it use whatever settings were already in force.
                Robot.Acceleration = ReadOnlyCalibration.StorageBays.HighAcceleration;

                // The base class decides per bay number whether the rollback ends with a move to
                // the safety position, whose failure is reported as a RobotException.
                if (ShouldRunMoveToSafetyInStorageBayRollback(m_StorageBay.Number))
                {
                    // Move to safety position yard position
                    if (!Robot.MoveToSafety(true, true))
                    {
                        throw new RobotException("Failed to switch back to the safety position at the end of pick action rollback.");
                    }
                }
            }
            catch (Exception e)
            {
                // Unlike the pickup, this path logs the error but sends no user event; it only
                // raises OnExceptionThrown.
                Status = OrchestratalStatus.Faulted;
                m_Log.Error("Exception trying to return back Tool", e);
                FireOnExceptionThrown(new OrchestrationException(this, @"Error returning back tool, Exception Message: " + e.Message));
                return;
            }

            Status = OrchestratalStatus.Finished;
        }
    }
}
