/*
 * Picks up the tool held in one storage bay, or in simulation pretends to, and then lifts the arm
 * out of the bay. In simulation the tool type is inferred from the bay type, a matching Tool is
 * added to the physical model and the hardware steps are skipped. On real hardware it engages the
 * quick connector, checks that a tool is connected, reads it back and checks that its type suits
 * the bay. It may then lock the tool type, and finally calls SetToolLightAndRobotGripperPower.
 * That helper powers on tool-specific devices and, with T-slot connectors, lifts the arm to the
 * approach height. Any exception faults the orchestration, sends a user event and raises
 * OnExceptionThrown instead of propagating.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Orchestration.Utilities;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Provider;
using log4net;

namespace BioAssemblyBot.Core.Orchestration.StorageBays
{
    public sealed class PickUpToolOrchestration : PrintStateOrchestration
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod()?.DeclaringType);

        private readonly IEventSender m_EventSender;
        private readonly IPhysicalProvider m_PhysicalProvider;
        private readonly StorageBay m_StorageBay;
        private readonly RobotPartArm m_Arm;
        /// <summary>
        /// Written only in the simulation branch of Execute, so after a real pickup
        /// SelectedToolType keeps its default value.
        /// </summary>
        private ToolType m_ToolType;

        public PickUpToolOrchestration(IRobotProvider robot, IEventSender eventSender, IPhysicalProvider physicalProvider, StorageBay storageBay, RobotPartArm arm = RobotPartArm.All)
            : base(robot, nameof(PickUpToolOrchestration))
        {
            m_EventSender = eventSender;
            m_PhysicalProvider = physicalProvider;
            m_StorageBay = storageBay;
            m_Arm = arm;
        }

        /// <summary>
        /// Exposes the tool type chosen during a simulated pickup for callers that run after
        /// Execute.
        /// </summary>
        public ToolType SelectedToolType => m_ToolType;

        /// <inheritdoc />
        public override void Execute()
        {
            Status = OrchestratalStatus.Executing;

            try
            {
                // Log the event
                Log.InfoFormat("Collecting Tool {0}", m_StorageBay.Number);

                // Update the robot actions
                Robot.StepDescription = $"Collecting Tool {m_StorageBay.Number + 1}";

                // Simulation cannot read a tool off the arm, so the type is derived from the bay
                // and a Tool object is attached to the robot model directly.
                if (Robot.IsSimulation)
                {
                    // Determine the tool type based on which bay this is
                    ToolType tool = DetermineToolType();

                    // Mimic the addition of the tool to the robot
                    Tool addition = new Tool(m_PhysicalProvider, tool, Guid.Empty, true);
                    // Attaching the tool to the modelled robot lets later steps that query the
                    // robot's current tool see it as held.
                    m_PhysicalProvider.Robot.AddTool(addition);

                    m_ToolType = tool;

                    Status = OrchestratalStatus.Finished;
                    // Returning here skips the quick connector, the tool checks and the lock that
                    // apply only to real hardware.
                    return;
                }

                Log.Info("Adding engage quick connector command.");
                // Engaging must come before the HasTool check below, because that check decides
                // whether the connection succeeded.
                QuickConnectorHelper.EngageQuickConnector(Robot, m_PhysicalProvider);

                // Pause to execute
                Log.Info("Executing robot commands for Pick up tool.");

                // Check for the tool again at the end
                if (!m_PhysicalProvider.Robot.HasTool(true))
                {
                    // The lowlevel flag passed to HasTool(true) makes this check depend on the
                    // connector signal, whose last value is logged next so a failed connection can
                    // be diagnosed.
                    Log.Error("Command was not able to fully connect at the end, retry?");
                    Log.Info($"Robot still hasTool: {m_PhysicalProvider.LastToolIdentificationSignalRobotArm}");
                    throw new RobotException("Could not connect to tool.");
                }

                Log.Info($"Robot still hasTool: {m_PhysicalProvider.LastToolIdentificationSignalRobotArm}");

                // Query the tool to determine the type
                Tool t = m_PhysicalProvider.Robot.CurrentTool();
                // HasTool can succeed while CurrentTool still returns null, for example when no
                // Tool object is registered on the robot, so both are required.
                if (t == null)
                {
                    throw new RobotException("The expected tool is not on the robot.");
                }

                // Check to make sure the tool is the correct type for the bay location
                if (!m_StorageBay.IsAppropriateToolType(t.ToolType, out var explanation))
                {
                    // IsAppropriateToolType supplies the reason for the mismatch, which becomes
                    // the exception message and, through the catch block, the error reported to
                    // the user.
                    throw new RobotException(explanation);
                }

                // Lock the tool type from being changed
                if (ReadOnlyCalibration.Identification.LockToolTypeAfterPickUp)
                {
                    // The lock is set only when the Identification calibration asks for it;
                    // otherwise the type may still be changed after pickup.
                    m_PhysicalProvider.Robot.TemperatureToolHolder.IsToolTypeLocked = true;
                    Log.Info($"Locked type {t.ToolType}.");
                }
                else
                {
                    Log.Info($"Tool Type NOT locked.");
                }

                // This runs only after all the checks above pass, so lights are powered and the
                // arm is lifted only with a verified tool.
                SetToolLightAndRobotGripperPower(t.ToolType, t.Identifier, m_Arm);
            }
            catch (Exception e)
            {
                // Every failure above, including the RobotExceptions thrown on purpose, ends here.
                // The status becomes Faulted and the method returns before the Finished assignment
                // below.
                Status = OrchestratalStatus.Faulted;
                Log.WarnFormat("Exception trying to pick up Tool at Storage Bay {0} exception: {1}", m_StorageBay.Number, e);
                m_EventSender.SendEvent($"Error did not collect tool {m_StorageBay.Number + 1}", BabEvent.SeverityLevel.Error);
                FireOnExceptionThrown(new OrchestrationException(this, @"Error Collection tool. Exception: " + e.Message));
                return;
            }

            Status = OrchestratalStatus.Finished;
        }

        /// <summary>
        /// Works out the bay's tool type for simulation and runs the same power-on and lift steps
        /// as a real pickup, but passes RobotPartArm.None as the arm.
        /// </summary>
        ToolType DetermineToolType()
        {
            ToolType tool;
            Guid toolInBay;
            DetermineToolTypeAndIdentifier(out tool, out toolInBay);
            SetToolLightAndRobotGripperPower(tool, toolInBay, RobotPartArm.None);

            return tool;
        }

        /// <summary>
        /// Maps the bay type to a tool type and takes the identifier of the first provider tool of
        /// that kind. When the provider lists none, the identifier falls back to Guid.Empty.
        /// </summary>
        void DetermineToolTypeAndIdentifier(out ToolType tool, out Guid toolInBay)
        {
            switch (m_StorageBay.Type)
            {
                case StorageBayType.Ambient:
                // Universal bays are treated as ambient bays in simulation, so they always yield
                // an Ambient tool.
                case StorageBayType.Universal:
                    tool = ToolType.Ambient;
                    var ambientTool = m_PhysicalProvider.AmbientTools.FirstOrDefault();
                    toolInBay = ambientTool != null ? ambientTool.Identifier : Guid.Empty;
                    break;
                case StorageBayType.Heating:
                    tool = ToolType.Heating;
                    var heatingTool = m_PhysicalProvider.HeatingTools.FirstOrDefault();
                    toolInBay = heatingTool != null ? heatingTool.Identifier : Guid.Empty;
                    break;
                case StorageBayType.Cooling:
                    tool = ToolType.CoolingV2;
                    var coolingTool = m_PhysicalProvider.CoolingV2Tools.FirstOrDefault();
                    toolInBay = coolingTool != null ? coolingTool.Identifier : Guid.Empty;
                    break;
                case StorageBayType.Voltron:
                    tool = ToolType.Voltron;
                    var voltronTool = m_PhysicalProvider.VoltronTools.FirstOrDefault();
                    toolInBay = voltronTool != null ? voltronTool.Identifier : Guid.Empty;
                    break;
                default:
                    // Any bay type not listed has no simulated tool mapping and throws, which
                    // Execute's catch turns into a fault.
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Powers on the device that goes with the tool type, and then, when T-slot connectors are
        /// calibrated, moves the arm straight up from the bay position. Any failed move throws a
        /// RobotException.
        /// </summary>
        void SetToolLightAndRobotGripperPower(ToolType tool, Guid toolInBay, RobotPartArm arm) {
            Point3d xyz = m_StorageBay.Position.XYZ;
            switch (tool)
            {
                case ToolType.AmbientLightHead278:
                case ToolType.AmbientLightHead365:
                case ToolType.AmbientLightHead385:
                case ToolType.AmbientLightHead400:
                case ToolType.AmbientRingLight365:
                case ToolType.HeatingRingLight365:
                case ToolType.AmbientRingLight405:
                case ToolType.HeatingRingLight405:
                    {
                        // Power is requested only when the provider has a light controller for
                        // this exact tool type; otherwise the light tool is left unpowered without
                        // error.
                        if (m_PhysicalProvider.LightControllerForToolType(tool) != null)
                        {
                            LightControllerHelper.RequestPowerOn(m_PhysicalProvider, tool, toolInBay);
                        }
                    }
                    break;
                case ToolType.AmbientSingleCell:
                    // Starts the single-cell provider's power-on with no cancellation token and
                    // does not wait for it before the move below.
                    m_PhysicalProvider.SingleCellProvider.PowerOnAsync(CancellationToken.None);
                    break;
                default:
                    break;
            }

            // A bit of insulation against bad calibration / deck position in event
            if (ReadOnlyCalibration.StorageBays.TSlotConnectors)
            {
                // The lift target keeps the bay's X and Y and adds the approach/depart distance to
                // Z, so a bay at Z 100 with a distance of 50 gives a target at Z 150.
                Point3d p =
                    new Point3d(xyz.X, xyz.Y,
                        xyz.Z + ReadOnlyCalibration.StorageBays.AmbientToolApproachDepartVerticalDistance);

                // Which bays get the lift depends on the model series, and series other than those
                // listed throw NotSupportedException.
                switch (m_PhysicalProvider.ModelSeries)
                {
                    case ModelSeries.Series400:
                    case ModelSeries.Series200:
                    case ModelSeries.Series200ClickWell:
                        if (!Robot.LinearMoveInLocal(p, 1, arm))
                        {
                            throw new RobotException($"Some problem moving tool sideways at bay {m_StorageBay.Number}");
                        }
                        break;
                    case ModelSeries.Series500:

                        // On Series500 only bays 0 to 2 and 7 to 9 always lift. Bays 3 and 4 are
                        // handled in the branch below, and bay 5 or 6 gets no lift at all.
                        if ((m_StorageBay.Number >= 0 && m_StorageBay.Number <= 2) ||
                            (m_StorageBay.Number >= 7 && m_StorageBay.Number <= 9))
                        {
                            if (!Robot.LinearMoveInLocal(p, 1, arm))
                            {
                                throw new RobotException($"Some problem moving tool sideways at bay {m_StorageBay.Number}");
                            }
                        }
                        // NOTE: Between #3 and #4 is a much wider space, so we are excluding the dual pipettor
                        else if ((m_StorageBay.Number == 3 || m_StorageBay.Number == 4) &&
                                 Robot.Robot.CurrentTool()?.ToolType != ToolType.AmbientPipette8Channel &&
                                 !Robot.LinearMoveInLocal(p, 1, arm))
                        {
                            // Reaching this throw needs bay 3 or 4, a current tool other than
                            // AmbientPipette8Channel, and a failed move. The && stops evaluation
                            // early, so with the 8-channel pipette no move is attempted.
                            throw new RobotException($"Some problem moving tool sideways at bay {m_StorageBay.Number}");
                        }
                        break;
                    default:
                        throw new NotSupportedException($"Model series {m_PhysicalProvider.ModelSeries} is not currently supported in {nameof(ReadOnlyCalibration.StorageBays.TSlotConnectors)} logic.");
                }
            }
            else
            {
                // Without T-slot connectors this always throws, so every pickup, simulated or
                // real, requires that calibration flag.
                throw new NotSupportedException($"Only the T-Slot connector logic of tool changing is supported.");
            }
        }
    }
}
