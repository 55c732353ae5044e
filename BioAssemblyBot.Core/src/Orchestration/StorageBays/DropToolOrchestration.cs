/*
 * Puts the robot's current tool back into a storage bay and lifts away from it. On real hardware,
 * Execute first powers off any light head or single-cell tool and disengages the quick connector.
 * It then rises 3 mm and polls HasTool until the tool clears or DropToolTimeout elapses. Only
 * after the tool is confirmed gone does it raise power, speed and acceleration and move linearly
 * to RetrieveApproachDistanceAbove over the bay. Any failure sets Faulted, logs, sends an error
 * event and raises FireOnExceptionThrown.
 */
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Provider;
using log4net;
using System;

namespace BioAssemblyBot.Core.Orchestration.StorageBays
{
    /// <summary>
    /// Store the current tool into the specified <see cref="StorageBay"/> and drive to its retrieve position.
    /// </summary>
    /// <remarks>
    /// This destination is the storage bay retrieve position, which is <see cref="ReadOnlyCalibration.StorageBays.RetrieveApproachDistanceAbove"/> millimeters
    /// above the <see cref="StorageBay.Position"/> according to robot carriage movement.
    /// </remarks>
    public sealed class DropToolOrchestration : Movement.StorageBayOrchestration
    {
        private readonly ILog _log = LogManager.GetLogger(typeof(DropToolOrchestration));
        private readonly IEventSender _IEventSender;
        private readonly StorageBay _storageBay;
        private readonly RobotPartArm _arm;

        public DropToolOrchestration(IRobotProvider robot, IEventSender eventSender, IPhysicalProvider physicalProvider, StorageBay storageBay, RobotPartArm arm = RobotPartArm.All)
            : base(robot, physicalProvider, nameof(DropToolOrchestration))
        {
            _IEventSender = eventSender;
            _storageBay = storageBay;
            _arm = arm;
        }

        public override void Execute()
        {
            Status = OrchestratalStatus.Executing;
            try
            {
                _log.Info($"Dropping tool in storage bay {_storageBay.Number}...");

                // The log uses the zero-based bay Number, while this description and the error
                // event add one, so bay 0 appears to the operator as bay 1.
                Robot.StepDescription = $"Dropping tool in storage bay {_storageBay.Number + 1}...";

                // In simulation the tool is only removed from the physical model; no power-off or
                // connector release happens.
                if (Robot.IsSimulation)
                {
                    PhysicalProvider.Robot.RemoveTool();
                }
				else
                {
                    // Light Control handling for ALS-206 & ALS-207
                    var tool = PhysicalProvider.Robot.CurrentTool(false);
                    // If no tool is reported, the null-conditional yields null, no case matches
                    // and nothing is powered off.
                    switch (tool?.ToolType)
                    {
                        case ToolType.AmbientRingLight365:
                        case ToolType.AmbientRingLight405:
                        case ToolType.AmbientLightHead278:
                        case ToolType.AmbientLightHead365:
                        case ToolType.AmbientLightHead385:
                        case ToolType.AmbientLightHead400:
                        case ToolType.HeatingRingLight365:
                        case ToolType.HeatingRingLight405:
                            // The matching light controller's power-off is requested before the
                            // quick connector is disengaged below.
                            PhysicalProvider.LightControllerForToolType(tool.ToolType).RequestPowerOff();
                            break;
                        case ToolType.AmbientSingleCell:
                            // Blocks until the power-off task completes; a failure surfaces as an
                            // AggregateException and lands in the catch block.
                            PhysicalProvider.SingleCellProvider.PowerOffAsync().Wait();
                            break;
                    }

                    _log.Debug($"Drop Tool: Disengaging Quick Connector");
                    Utilities.QuickConnectorHelper.DisengageQuickConnector(Robot, PhysicalProvider);
                    _log.Debug($"Drop Tool: Disengaged Quick Connector");
                }

                // HPES-5590: added 3 mm DZ upwards to ensure connector is free from bay interference before traversing out
                if (!Robot.LinearRelativeMoveInLocal(1, 0, 0, 3, 0, 0, 0, 0, 0, 0))
                {
                    throw new RobotException($"Aborting DropToolOrchestration: Cannot perform relative movement to travel above tool");
                }

                // Verify robot was able to drop the old tool
                var start = DateTime.Now;

                bool hasTool = true;
                // Polls HasTool with no delay between checks. Once elapsed milliseconds reach
                // DropToolTimeout, the loop breaks with hasTool still holding the last reading.
                do
                {
                    var deltaTimeWhileLoop = DateTime.Now.Subtract(start);
                    if (deltaTimeWhileLoop.TotalMilliseconds >= Robot.Robot.DropToolTimeout)
                        break;

                    hasTool = PhysicalProvider.Robot.HasTool();
                } while (hasTool);

                var stopTime = DateTime.Now;
                var deltaTime = stopTime.Subtract(start);
                _log.Debug($"Drop Tool: HasTool completed: {deltaTime.TotalMilliseconds}: {(PhysicalProvider.Robot.HasTool() ? "has tool" : "doesn't has tool")}");

                // HasTool is queried again rather than trusting the loop variable, so only a tool
                // detected at this moment faults the drop.
                if (PhysicalProvider.Robot.HasTool())
                {
                    _log.Error($"Drop Tool: HasTool timed out: {DateTime.Now.Subtract(start).TotalMilliseconds}: has tool {PhysicalProvider.Robot.HasTool()}");

                    throw new RobotException($"Aborting DropToolOrchestration: Robot still has tool");
                }

                var storageBayPosition = _storageBay.Position.XYZ;
                // Only Z is raised. For example, a bay at (100, 50, 20) with an approach distance
                // of 30 gives a target of (100, 50, 50).
                var p = new Point3d(storageBayPosition.X, storageBayPosition.Y, storageBayPosition.Z + ReadOnlyCalibration.StorageBays.RetrieveApproachDistanceAbove);

                // Power, speed and acceleration are raised only after the tool has left the
                // gripper, and they are not restored here.
                Robot.PowerHigh = Robot.Robot.GetAllowedPowerHighSetting();
                Robot.Speed = ReadOnlyCalibration.StorageBays.HighSpeed;
                Robot.Acceleration = ReadOnlyCalibration.StorageBays.HighAcceleration;
                if (!Robot.LinearMoveInLocal(p, 1, _arm))
                {
                    throw new RobotException($"Aborting DropToolOrchestration: Cannot perform movement to Place Tool Above Storage Bay");
                }
            }
            catch (Exception ex)
            {
                Status = OrchestratalStatus.Faulted;
                _log.WarnFormat("Exception during drop tool orchestration with storage bay #{0}: {1}", _storageBay.Number, ex);
                // The event carries no exception text; the detail goes to the log and to
                // FireOnExceptionThrown.
                _IEventSender.SendEvent($"Exception during drop tool orchestration with storage bay #{_storageBay.Number + 1}", BabEvent.SeverityLevel.Error, null, null);
                FireOnExceptionThrown(new OrchestrationException(this, $"Exception during drop tool orchestration: " + ex.Message));
                return;
            }

            Status = OrchestratalStatus.Finished;
        }
    }
}
