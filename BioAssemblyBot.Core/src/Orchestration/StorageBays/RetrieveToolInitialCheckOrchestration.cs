/*
 * Runs the checks that must pass before a tool is collected from a bay, then prepares the robot
 * for the pickup. Execute faults without throwing if any of these fail: a tool is already on the
 * robot, the bay number is not among the provider's bays, the bay is uncalibrated or empty, the
 * stored tool's type does not suit the bay, or the tool's extents intersect another stored tool.
 * On success it prepares the robot to move, disables printing by switching to the Calibration
 * print state and sets the step description. It disengages the quick connector only while neither
 * safety nor emergency stop is active.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Orchestration.Utilities;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Provider;
using log4net;
using BioAssemblyBot.Core.Calibration;

namespace BioAssemblyBot.Core.Orchestration.StorageBays
{
    public sealed class RetrieveToolInitialCheckOrchestration : PrintStateOrchestration
    {
        private readonly ILog m_Log = LogManager.GetLogger(typeof(RetrieveToolInitialCheckOrchestration));

        private readonly IPhysicalProvider m_PhysicalProvider;
        private readonly IEventSender m_EventSender;
        private readonly StorageBay m_StorageBay;

        public RetrieveToolInitialCheckOrchestration(IRobotProvider robot, IEventSender eventSender, IPhysicalProvider physicalProvider, StorageBay bay)
            : base(robot, "Collection Tool from Bay Initial Check(s)")
        {
            #region Requirements

            m_EventSender = eventSender;
            m_PhysicalProvider = physicalProvider;
            m_StorageBay = bay;

            // The lambdas are evaluated later by the base class, and the bay check uses ?. so a
            // null bay fails the requirement instead of throwing.
            var requirements = new List<OrchestrationValidation> {

                new OrchestrationValidation(() => m_EventSender != null, $"Engine of type {typeof(IEventSender)} required."),

                #region [Requirements : PhysicalProvider]

                new OrchestrationValidation(() =>  m_PhysicalProvider != null, $"Provider of type { typeof(IPhysicalProvider)} required."),
                new OrchestrationValidation(() =>  m_StorageBay?.Number >= 0, $"Bay of type {typeof(StorageBay)} required."),
                new OrchestrationValidation(() =>  ReadOnlyCalibration != null, $"Provider of type { typeof(CalibrationValues)} required."),
                new OrchestrationValidation(() => ReadOnlyCalibration.StorageBays.IsCalibrated, $"Storage bay of type { typeof(StorageBayCalibration)} required."),

                #endregion

                new OrchestrationValidation(() => !m_PhysicalProvider.Robot.HasTool(/*lowlevel*/false), $"{nameof(RetrieveToolInitialCheckOrchestration)} can NOT run when a robot arm holding a tool already."),
            };

            // The tool-on-arm requirement is also repeated at the start of Execute, because the
            // robot's state can change between validation and execution.
            Requirements = requirements.AsReadOnly();

            #endregion
        }

        /// <inheritdoc />
        public override void Execute()
        {
            Status = OrchestratalStatus.Executing;

            try
            {
                // Collecting a tool onto an arm that already holds one is refused here with both a
                // user event and a log entry.
                if (m_PhysicalProvider.Robot.HasTool(false))
                {
                    m_EventSender.SendEvent($"Extra tool check error: There should be NO tool on the robot.", BabEvent.SeverityLevel.Error);
                    m_Log.Error($"Extra tool check error: There should be NO tool on the robot.");
                    Status = OrchestratalStatus.Faulted;
                    return;
                }

                // Check we have a tool bay number that's withing range
                if (!m_PhysicalProvider.StorageBays.Any(a => a.Number == m_StorageBay.Number))
                {
                    // The bay object can exist without the provider knowing its number, so this
                    // membership test catches a stale or foreign bay; the number is shown
                    // one-based.
                    m_EventSender.SendEvent($"Bounds Error: {m_StorageBay.Number + 1} tool is outside of range.", 
                        BabEvent.SeverityLevel.Error);
                    Status = OrchestratalStatus.Faulted;
                    return;
                }

                // Tool is calibrated
                if (m_StorageBay.IsCalibrated != true)
                {
                    // Comparing with != true means any value other than true stops the pickup
                    // before anything moves.
                    m_EventSender.SendEvent(m_StorageBay.Description + " is NOT calibrated.", BabEvent.SeverityLevel.Error);
                    Status = OrchestratalStatus.Faulted;
                    return;
                }

                // Tool exists as is
                Tool tool = m_StorageBay.CurrentTool(false);
                // The bay must already report a stored tool; CurrentTool(false) is the same
                // non-lowlevel query form used on the robot above.
                if (tool == null)
                {
                    m_EventSender.SendEvent(m_StorageBay.Description + " should have a tool on it before calling this method.", 
                        BabEvent.SeverityLevel.Error);
                    Status = OrchestratalStatus.Faulted;
                    return;
                }

                // Tool is in the right location (no tool proxy reuse)
                if (m_StorageBay.IsAppropriateToolType(tool.ToolType, out var explanation) != true)
                {
                    // These check failures send the bay's explanation as an event and set Faulted
                    // without raising OnExceptionThrown, which only the catch block does.
                    m_EventSender.SendEvent(explanation, BabEvent.SeverityLevel.Error);
                    Status = OrchestratalStatus.Faulted;
                    return;
                }

                // Tool collision check (design)
                if (ToolAndBayBoundsChecker.TryGetIntersectingStoredTool(tool, m_StorageBay, m_PhysicalProvider, out var collidingHolder))
                {
                    // The colliding holder's own tool type is looked up with ?. so a holder that
                    // reports no tool yields null in the message rather than an exception.
                    var collidingTool = collidingHolder.CurrentTool(false)?.ToolType;
                    m_EventSender.SendEvent($@"Collision between geometry extents of {collidingHolder.Description}({collidingTool}) and tool {collidingTool}.", BabEvent.SeverityLevel.Error);
                    Status = OrchestratalStatus.Faulted;
                    return;
                }

                // Prepare to move
                Robot.PrepareToMove();

                // Turn printing to disabled
                Robot.PrintState = PrintStates.Calibration;

                // Update the robot actions
                Robot.StepDescription = $"Collect Tool {m_StorageBay.Number + 1}";

                // The connector is released only while safety is off and the robot is not
                // emergency stopped, so the arm starts the pickup with an open connector;
                // otherwise this step is skipped without error.
                if (!Robot.IsSafetyOn && !Robot.IsEmergencyStopped)
                {
                    QuickConnectorHelper.DisengageQuickConnector(Robot, m_PhysicalProvider, true);
                }
            }
            catch (Exception e)
            {
                // Only unexpected exceptions reach here, and unlike the check failures above they
                // also raise OnExceptionThrown.
                Status = OrchestratalStatus.Faulted;
                m_Log.Error("Exception initial check OrchestratalStatse to Collection Tool from Bay Initial Check(s).Execute()" + e);
                FireOnExceptionThrown(new OrchestrationException(this, @"Exception Message: " + e.Message));
                return;
            }

            Status = OrchestratalStatus.Finished;
        }
    }
}
