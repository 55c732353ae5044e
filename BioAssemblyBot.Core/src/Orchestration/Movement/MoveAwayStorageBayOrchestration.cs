/*
 * Moves the robot out of a storage bay at high speed and acceleration, using MoveOutsideStorageBay
 * with T-slot connectors. Before moving, if the current tool is the mechanical pick-and-place
 * gripper, it starts homing the gripper axis on a background task and does not wait for it. Other
 * tools get no preparation. Failures set Status to Faulted, send an error event and raise an
 * OrchestrationException.
 */
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Converters;
using BioAssemblyBot.Core.MotorController;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Physical;
using log4net;
using System;
using System.Linq;
using System.Threading.Tasks;
using BioAssemblyBot.Core.Provider;

namespace BioAssemblyBot.Core.Orchestration.Movement
{
    /// <summary>
    /// Standard Move Away from Storage Bay Orchestration
    /// </summary>
    public sealed class MoveAwayStorageBayOrchestration : StorageBayOrchestration
    {
        private readonly IEventSender _eventSender;
        private readonly ILog _log;
        private readonly StorageBay _storageBay;
        private readonly RobotPartArm _arm;

        public MoveAwayStorageBayOrchestration(IRobotProvider robot, IEventSender eventSender, IPhysicalProvider physicalProvider, StorageBay storageBay, RobotPartArm arm = RobotPartArm.All)
            : base(robot, physicalProvider, nameof(MoveAwayStorageBayOrchestration))
        {
            _log = LogManager.GetLogger(typeof(MoveAwayStorageBayOrchestration));
            _eventSender = eventSender;
            _storageBay = storageBay;
            _arm = arm;
        }

        /// <summary>
        /// Each tool has a different approach to docking (whether during decommissioning, or moving about the
        /// robot setup). This method applies any known hardware specific instructions before a tool is docked.
        /// </summary>
        private void HandleToolHardwareSpecificDocking(Tool tool)
        {
            // With no tool there is nothing to home, and the move still takes place.
            if (tool == null) return;
            switch (tool?.ToolType)
            {
                // For the mechanical tool, we home the grip prior to docking
                case ToolType.MechanicalPickAndPlace:
                    // Reading the calibration and parsing the address happen before the background
                    // task starts. A missing calibration or bad address therefore throws straight
                    // into Execute's catch.
                    MechanicalPickAndPlaceCalibration mechPnPConfig = ReadOnlyCalibration?.MechanicalPickAndPlace;
                    if (mechPnPConfig == null)
                    {
                        throw new Exception("Mechanical Pick and Place Calibration not found!");
                    }
                    string serviceAddress = mechPnPConfig.MotorControllerServiceAddress;
                    string deviceId = mechPnPConfig.PickAndPlaceDeviceIdentifier;
                    int axisNumber = mechPnPConfig.PickAndPlaceAxisNumber;
                    if (!ServiceAddress.TryParse(serviceAddress, out string host, out int port))
                    {
                        throw new Exception($"Serviceaddress {serviceAddress} not valid!");
                    }
                    // The task is started but not awaited. Execute goes straight on to the move
                    // while homing runs, and exceptions thrown inside the task do not reach
                    // Execute's catch.
                    Task.Run(async () =>
                    {
                        var motorControllerClient = new MotorControllerClient(host, port);
                        await motorControllerClient.HomeAsync(deviceId, axisNumber);
                    });
                    break;
            }
        }

        public override void Execute()
        {
            Status = OrchestratalStatus.Executing;

            try
            {
                _log.Info($"Moving away of the Bay {_storageBay.Number}...");
                Robot.StepDescription = $"Moving away of the Bay {_storageBay.Number + 1}...";
                
                HandleToolHardwareSpecificDocking(PhysicalProvider.Robot.CurrentTool());

                // Leaving the bay uses the allowed high power setting with the high speed and
                // acceleration values.
                Robot.PowerHigh = Robot.Robot.GetAllowedPowerHighSetting();
                Robot.Speed = ReadOnlyCalibration.StorageBays.HighSpeed;
                Robot.Acceleration = ReadOnlyCalibration.StorageBays.HighAcceleration;

                // Only the T-slot connector layout is handled. Any other layout throws, and the
                // catch reports it as a fault.
                if (ReadOnlyCalibration.StorageBays.TSlotConnectors)
                {
                    MoveOutsideStorageBay(_storageBay, _arm);
                }
                else
                {
                    throw new NotSupportedException("TSlotConnectors are only supported.");
                }
            }
            catch (Exception ex)
            {
                Status = OrchestratalStatus.Faulted;
                // The log line includes both the exception and its stack trace.
                _log.WarnFormat("Error Running MoveAwayStorageBay {0} Orchestration{1}{2}", _storageBay.Number, ex, ex.StackTrace);
                _eventSender.SendEvent($"Error Moving Away from Storage Bay {_storageBay.Number + 1}", BabEvent.SeverityLevel.Error);
                FireOnExceptionThrown(new OrchestrationException(this, "Execution of MoveAwayStorageBay Failed: " + ex.Message));
                return;
            }

            Status = OrchestratalStatus.Finished;
        }
    }
}
