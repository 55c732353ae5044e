/*
 * Runs the checks that must pass before a tool on the robot is returned to a bay, then prepares
 * the robot for the return. Execute checks that the robot holds a tool, that the bay number is one
 * of the provider's bays and that the bay is calibrated and empty. It also requires the held
 * tool's type to suit the bay and its extents not to intersect another stored tool. Each failed
 * check sends an event, sets Faulted and returns. After all checks pass it prepares to move,
 * raises power, switches to the Calibration print state and sets the step description.
 */
using System;
using System.Linq;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Provider;
using log4net;

namespace BioAssemblyBot.Core.Orchestration.StorageBays
{
    /// <summary>
    /// Derives from the plain Components.Orchestration, so it gets no robot from the base and keeps
    /// its own IRobotProvider reference.
    /// </summary>
    public sealed class ReturnToolInitialCheckOrchestration : Components.Orchestration
    {
        private readonly IPhysicalProvider m_PhysicalProvider;
        private readonly IEventSender m_EventSender;
        /// <summary>
        /// Holds the robot passed in, because the base class constructor here receives only the
        /// name.
        /// </summary>
        private readonly IRobotProvider m_robot;
        private readonly ILog m_Log;
        private readonly StorageBay m_StorageBay;

        public ReturnToolInitialCheckOrchestration(IRobotProvider robot, IEventSender eventSender, IPhysicalProvider physicalProvider, StorageBay storageBay)
            : base(nameof(ReturnToolInitialCheckOrchestration))
        {
            // The logger is created per instance in the constructor rather than as a field
            // initializer; the result is the same logger for this type.
            m_Log = LogManager.GetLogger(typeof(ReturnToolInitialCheckOrchestration));
            m_robot = robot;
            m_EventSender = eventSender;
            m_PhysicalProvider = physicalProvider;
            m_StorageBay = storageBay;
        }

        /// <inheritdoc />
        public override void Execute()
        {
            Status = OrchestratalStatus.Executing;

            try
            {
                // Query the tool to determine the type
                Tool tool = m_PhysicalProvider.Robot.CurrentTool(false);
                if (tool == null)
                {
                    // A missing tool is reported as an Anomaly rather than an Error, the only
                    // check in this method with that severity.
                    m_EventSender.SendEvent($"No tool on robot to return back to bay", BabEvent.SeverityLevel.Anomaly);
                    Status = OrchestratalStatus.Faulted;
                    return;
                }

                // Check we have a bay number that's within range
                if (!m_PhysicalProvider.StorageBays.Any(a => a.Number == m_StorageBay.Number))
                {
                    // The membership test rejects a bay object whose number the provider does not
                    // list; the message shows the number one-based.
                    m_EventSender.SendEvent($"Bounds Error: {m_StorageBay.Number + 1} tool is outside of range.", BabEvent.SeverityLevel.Error);
                    Status = OrchestratalStatus.Faulted;
                    return;
                }

                // Verify the number is within calibrated set
                if (m_StorageBay.IsCalibrated != true)
                {
                    m_EventSender.SendEvent(m_StorageBay.Description + " is NOT calibrated.", BabEvent.SeverityLevel.Error);
                    Status = OrchestratalStatus.Faulted;
                    return;
                }

                // Verify the tool is empty and ready
                Tool toolOnBay = m_StorageBay.CurrentTool(false);
                // Returning requires an empty bay, so a bay that still reports a tool is refused
                // and the message names that tool's type.
                if (toolOnBay != null)
                {
                    m_EventSender.SendEvent($"Tool bay {m_StorageBay.Description} should be EMPTY and you are trying to return {toolOnBay.ToolType}.", BabEvent.SeverityLevel.Error);
                    Status = OrchestratalStatus.Faulted;
                    return;
                }

                // Verify the proper type of tool for the storage bay
                if (m_StorageBay.IsAppropriateToolType(tool.ToolType, out var explanation) != true)
                {
                    // The suitability test uses the tool held by the robot, not the bay's
                    // contents, since the bay was just confirmed empty.
                    m_EventSender.SendEvent(explanation, BabEvent.SeverityLevel.Error);
                    Status = OrchestratalStatus.Faulted;
                    return;
                }

                // Tool size vs distance of all other tools checker
                if (ToolAndBayBoundsChecker.TryGetIntersectingStoredTool(tool, m_StorageBay, m_PhysicalProvider, out var collidingHolder))
                {
                    // The colliding holder's tool type is read with ?. so a holder without a tool
                    // leaves null in the message rather than throwing.
                    var collidingTool = collidingHolder.CurrentTool(false)?.ToolType;
                    m_EventSender.SendEvent($@"Collision between geometry extents of {collidingHolder.Description}({collidingTool}) and tool {collidingTool}.", BabEvent.SeverityLevel.Error);
                    Status = OrchestratalStatus.Faulted;
                    return;
                }

                // Prepare robot to move
                m_robot.PrepareToMove();

                // Recommended wait between power adjust
                m_robot.PowerHigh = m_robot.Robot.GetAllowedPowerHighSetting();

                // [Command] : Set to calibration
                m_robot.PrintState = PrintStates.Calibration;

                // Update the robot actions
                m_robot.StepDescription = $"Return Tool {m_StorageBay.Number + 1}";
            }
            catch (Exception e)
            {
                // Only unexpected exceptions, such as from the robot calls above, reach here and
                // raise OnExceptionThrown; the checks above fault without it.
                Status = OrchestratalStatus.Faulted;
                m_Log.Error("Exception initial check OrchestratalStatse to Return Tool to Bay Initial Check(s).Execute()" + e);
                FireOnExceptionThrown(new OrchestrationException(this, @"Exception Message: " + e.Message));
                return;
            }

            // Finished is set only when every check passed and the robot setup completed without
            // an exception.
            Status = OrchestratalStatus.Finished;
        }
    }
}
