/*
 * Gets the robot's current tool ready for docking and then moves it above one storage bay at low
 * speed and acceleration. Execute first passes the current tool to
 * HandleToolHardwareSpecificDocking. For the mechanical pick-and-place gripper, that method drives
 * the gripper axis through a motor-controller client: it waits for the axis to go idle, homes it,
 * confirms it is near zero and then moves it to its storage position. For the 8-channel pipette,
 * it initializes and homes through the pipette controller and rejects a busy or error reply. Any
 * failure is caught in Execute, which sets Status to Faulted, sends an event and raises an
 * OrchestrationException instead of rethrowing.
 */
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Converters;
using BioAssemblyBot.Core.MotorController;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Pipette;
using log4net;
using System;
using System.Linq;
using System.Threading.Tasks;
using BioAssemblyBot.Core.Provider;

namespace BioAssemblyBot.Core.Orchestration.Movement
{
    /// <summary>
    /// This orchestration differs from MoveAboveStorageBayOrchestration in that it permits
    /// an active tool which would normally be incompatible to TSlotConnectors -- i.e. the mechanical gripper.
    /// Instead it prepares the tool for docking, then moves above the bay.
    /// </summary>
    public sealed class MoveAboveStorageBayWithToolOrchestration : StorageBayOrchestration
    {
        private readonly IEventSender _eventSender;
        private readonly ILog _log;
        private readonly StorageBay _storageBay;
        private readonly RobotPartArm _arm;
        /// <summary>
        /// Used only for the 8-channel pipette. It may be null; docking that tool with no
        /// controller throws.
        /// </summary>
        private readonly IPipetteController _pipetteController;

        public MoveAboveStorageBayWithToolOrchestration(IRobotProvider robot, IEventSender eventSender, IPhysicalProvider physicalProvider, IPipetteController pipetteController, StorageBay storageBay, RobotPartArm arm = RobotPartArm.All)
            : base(robot, physicalProvider, nameof(MoveAboveStorageBayWithToolOrchestration))
        {
            _log = LogManager.GetLogger(typeof(MoveAboveStorageBayWithToolOrchestration));
            _eventSender = eventSender;
            _pipetteController = pipetteController;
            _storageBay = storageBay;
            // Passed to MoveAboveStorageBay. It defaults to All when no arm is given.
            _arm = arm;
        }

        /// <summary>
        /// Each tool has a different approach to docking (whether during decommissioning, or moving about the
        /// robot setup). This method applies any known hardware specific instructions before a tool is docked.
        /// </summary>
        public void HandleToolHardwareSpecificDocking(Tool tool)
        {
            // With no tool there is nothing to prepare, so the method returns and Execute still
            // goes on to the move. Tool types with no case in the switch also get no preparation.
            if (tool==null) return;
            switch (tool?.ToolType)
            {
                // For the mechanical tool, we home the grip prior to docking
                case ToolType.MechanicalPickAndPlace:
                    // Any failure in the gripper sequence is logged and sent as a "Tool Dock
                    // Failure" event, then rethrown to the caller.
                    try
                    {
                        // If ReadOnlyCalibration is null, the ?. gives null as well, so a missing
                        // calibration object and a missing gripper section both throw the same
                        // way.
                        MechanicalPickAndPlaceCalibration mechPnPConfig = ReadOnlyCalibration?.MechanicalPickAndPlace;
                        if (mechPnPConfig == null)
                        {
                            throw new Exception("Mechanical Pick and Place Calibration not found!");
                        }
                        string serviceAddress = mechPnPConfig.MotorControllerServiceAddress;
                        string deviceId = mechPnPConfig.PickAndPlaceDeviceIdentifier;
                        int axisNumber = mechPnPConfig.PickAndPlaceAxisNumber;
                        double readyForDockingPosition = mechPnPConfig.GripperPositionInStorage;
                        double fastSpeed = mechPnPConfig.FastSpeed;
                        // The address is split into host and port. An unparseable address throws
                        // before any client is created.
                        if (!ServiceAddress.TryParse(serviceAddress, out string host, out int port))
                        {
                            throw new Exception($"Serviceaddress {serviceAddress} not valid!");
                        }
                        MotorControllerClient motorControllerClient = new MotorControllerClient(host, port);
                        // Blocking on .Result keeps the whole method synchronous. This first wait
                        // lets any axis motion already running finish before the home command is
                        // sent.
                        bool isBusy = motorControllerClient.GetIsBusyAsync(deviceId, axisNumber).Result;
                        _log.Info("Waiting on MotorController to complete any running operations...");
                        // The busy waits poll every CheckGripperPositionFrequency and have no
                        // timeout. They end only when the controller reports the axis idle.
                        while (isBusy)
                        {
                            // hang on for the default return time
                            Task.Delay(mechPnPConfig.CheckGripperPositionFrequency).Wait();
                            isBusy = motorControllerClient.GetIsBusyAsync(deviceId, axisNumber).Result;
                        }
                        // Homing is sent only after the axis is idle, and the Wait blocks until
                        // the request itself completes.
                        motorControllerClient.HomeAsync(deviceId, axisNumber).Wait();
                        isBusy = motorControllerClient.GetIsBusyAsync(deviceId, axisNumber).Result;

                        _log.Info("Waiting on MotorController to complete Homing operation...");
                        while (isBusy)
                        {
                            // hang on for the default return time
                            Task.Delay(mechPnPConfig.CheckGripperPositionFrequency).Wait();
                            isBusy = motorControllerClient.GetIsBusyAsync(deviceId, axisNumber).Result;
                        }
                        // do a wait on the position approaching zero with a timeout
                        var currentPos = motorControllerClient.GetAbsolutePositionAsync(deviceId, axisNumber).Result;
                        var absPos = Math.Abs(currentPos);
                        var stopwatch = DateTime.Now;
                        // Each pass checks the timeout first, then reads the position, then
                        // sleeps. A reading that falls within tolerance therefore ends the loop
                        // one delay later.
                        while (absPos > mechPnPConfig.GripperPositionTolerance)
                        {
                            // check if we have timed out while waiting
                            if ((DateTime.Now - stopwatch).TotalMilliseconds > mechPnPConfig.GripperStallTimeout)
                            {
                                throw new TimeoutException($"Timeout while waiting for the MechanicalPickAndPlace gripper to return to zero position! Last position seen={currentPos}");
                            }
                            currentPos = motorControllerClient.GetAbsolutePositionAsync(deviceId, axisNumber).Result;
                            absPos = Math.Abs(currentPos);
                            // wait a while and check again
                            Task.Delay(mechPnPConfig.CheckGripperPositionFrequency).Wait();
                        }
                        // waitedTime measures only the position wait, counted from the first
                        // position read. It does not include the busy waits before it.
                        TimeSpan waitedTime = DateTime.Now - stopwatch;
                        _log.Info($"Waited {waitedTime.TotalSeconds}secs while gripper axis returned to zero position.");

                        // The velocity is set before the absolute move, so the trip to the storage
                        // position runs at FastSpeed in mm/s.
                        motorControllerClient.SetVelocityAsync(deviceId, axisNumber, fastSpeed, MotorVelocityUnits.MillimetersPerSec).Wait();
                        motorControllerClient.MoveAbsoluteAsync(deviceId, axisNumber, readyForDockingPosition, MotorDistanceUnits.Millimeters).Wait();
                        isBusy = motorControllerClient.GetIsBusyAsync(deviceId, axisNumber).Result;
                        _log.Info("Waiting on MotorController to complete positioning operation...");
                        while (isBusy)
                        {
                            // hang on for the default return time
                            Task.Delay(mechPnPConfig.CheckGripperPositionFrequency).Wait();
                            isBusy = motorControllerClient.GetIsBusyAsync(deviceId, axisNumber).Result;
                        }
                        // do a wait on the moving to its requested final position
                        currentPos = motorControllerClient.GetAbsolutePositionAsync(deviceId, axisNumber).Result;
                        // diff is the distance from the storage target. Example: a target of 20
                        // and a reading of 19.95 give 0.05, which is within a 0.1 tolerance, so no
                        // waiting follows.
                        double diff = Math.Abs(mechPnPConfig.GripperPositionInStorage - currentPos);
                        stopwatch = DateTime.Now;
                        while (diff > mechPnPConfig.GripperPositionTolerance)
                        {
                            // check if we have timed out while waiting
                            if ((DateTime.Now - stopwatch).TotalMilliseconds > mechPnPConfig.GripperStallTimeout)
                            {
                                throw new TimeoutException($"Timeout while waiting for the MechanicalPickAndPlace gripper to reach destination position! Last position seen={currentPos}, Destination position={mechPnPConfig.GripperPositionInStorage}");
                            }
                            currentPos = motorControllerClient.GetAbsolutePositionAsync(deviceId, axisNumber).Result;
                            diff = Math.Abs(mechPnPConfig.GripperPositionInStorage - currentPos);
                            // wait a while and check again
                            Task.Delay(mechPnPConfig.CheckGripperPositionFrequency).Wait();
                        }
                        waitedTime = DateTime.Now - stopwatch;
                        _log.Info($"Waited {waitedTime.TotalSeconds}secs while gripper axis settled in storage position.");
                    }
                    catch (Exception ex)
                    {
                        _log.Error("Failed to home MechanicalPickAndPlace tool!", ex);
                        _eventSender.SendEvent(new BabEvent("Tool Dock Failure", BabEvent.SeverityLevel.Error));
                        // A bare throw keeps the original stack trace. Execute catches it and
                        // turns it into a fault.
                        throw;
                    }
                    break;
                case ToolType.AmbientPipette8Channel:
                    if (_pipetteController == null)
                    {
                        var errorMsg = "Pipette Controller not found running InitializeAndHomePipetteAsync";
                        _log.Error(new BabEvent(errorMsg, BabEvent.SeverityLevel.Error));
                        throw new Exception(errorMsg);
                    }
                    // Blocks until initialization and homing return. The reply is checked for busy
                    // first, then for an error code.
                    var pipetteInitResponse = _pipetteController.InitializeAndHomePipetteAsync().Result;
                    // The reply should not be busy once the call has finished, so a busy flag is
                    // treated as a failure.
                    if (pipetteInitResponse.IsBusy)
                    {
                        var busyMessage = "Pipette Controller Busy but should not be after running InitializeAndHomePipetteAsync";
                        _log.Error(new BabEvent(busyMessage, BabEvent.SeverityLevel.Error));
                        throw new Exception(busyMessage);
                    }
                    if (pipetteInitResponse.IsError)
                    {
                        var errorMessage = $"Failed to InitializeAndHomePipetteAsync - Error Code : {pipetteInitResponse.ErrorCode}";
                        _log.Error(new BabEvent(errorMessage, BabEvent.SeverityLevel.Error));
                        throw new Exception(errorMessage);
                    }
                    break;
            }
        }
        public override void Execute()
        {
            Status = OrchestratalStatus.Executing;

            try
            {
                _log.Info($"Prep for Staging Tool in Bay {_storageBay.Number}...");
                // The log shows the zero-based bay number, while the operator-facing step text
                // adds one. Bay Number 0 is logged as "Bay 0" and displayed as "Bay 1".
                Robot.StepDescription = $"Prep for Staging Tool in Bay {_storageBay.Number + 1}...";

                // Tool preparation runs before the power, speed and motion settings. A failed
                // preparation therefore stops the orchestration before the arm moves toward the
                // bay.
                HandleToolHardwareSpecificDocking(PhysicalProvider.Robot.CurrentTool());

                // The calibration flag decides whether the allowed high or the allowed low power
                // setting is written to PowerHigh for the approach.
                if (ReadOnlyCalibration.StorageBays.UseHighPowerInCollisionZone)
                {
                    Robot.PowerHigh = Robot.Robot.GetAllowedPowerHighSetting();
                }
                else
                {
                    Robot.PowerHigh = Robot.Robot.GetAllowedPowerLowSetting();
                }
                Robot.Speed = ReadOnlyCalibration.StorageBays.LowSpeed;
                Robot.Acceleration = ReadOnlyCalibration.StorageBays.LowAcceleration;

                // The base-class move places the tool above the bay with the selected arm, at the
                // low speed and acceleration set just above.
                MoveAboveStorageBay(_storageBay, _arm);
            }
            catch (Exception ex)
            {
                // Errors are not rethrown. Callers learn of a failure through Status and
                // FireOnExceptionThrown, and the operator through the sent event.
                Status = OrchestratalStatus.Faulted;
                _log.WarnFormat("Error Running MoveAboveStorageBayWithTool  {0} Orchestration{1}", _storageBay.Number, ex);
                _eventSender.SendEvent($"Error Moving to Bay {_storageBay.Number + 1}", BabEvent.SeverityLevel.Error);
                FireOnExceptionThrown(new OrchestrationException(this, "Execution of MoveAboveStorageBayWithTool Failed: " + ex.Message));
                return;
            }

            // Completion is the default status for the this step. upon reaching this point, the orchestration has succeeded.
            Status = OrchestratalStatus.Finished;
        }

    }
}
