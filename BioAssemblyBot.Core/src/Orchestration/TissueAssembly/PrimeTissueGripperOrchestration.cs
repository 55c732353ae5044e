/*
 * Primes the tissue gripper pump into the waste bay. Execute switches the robot's PrintState to
 * Calibration, blocks on the async sequence, and marks the orchestration Finished or Faulted. It
 * then restores the earlier print state. The async sequence loads the configuration and confirms
 * with the workstation service that a loaded boat sits at the waste bay. It checks the robot is
 * inside the working area, travels at safe height to the priming placement and lowers onto it. It
 * runs the pump for the configured duration, then stops it and rises again. Any failure is
 * unwrapped, logged, fired as an OrchestrationException and sent as an error event.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CALBETOR.Core.Geometry;
using CALBETOR.SingleCellDispense.Core;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Provider;
using log4net;
using Calbetor.Data.TissueAssembly;
using Paths = BioAssemblyBot.Core.Paths;
using Calbetor.Hardware.TissueAssembly.Workstation;
using Calbetor.Hardware.TissueAssembly.Workstation.Models;
using Calbetor.Hardware.TissueGripper.Core.Models;

namespace BioAssemblyBot.Core.Orchestration.TissueAssembly
{
    /// <summary>
    /// Primes the tissue gripper pump.
    /// </summary>
    public sealed class PrimeTissueGripperOrchestration : Components.Orchestration
    {
        private readonly ILog log = LogManager.GetLogger(typeof(PrimeTissueGripperOrchestration));

        
        /// <summary>
        /// Besides motion commands, the robot provider holds the PrintState and StepDescription
        /// values this class rewrites at each stage of a run.
        /// </summary>
        private readonly IRobotProvider robot;
        private readonly IEventSender eventSender;

        /// <summary>
        /// Ctor
        /// </summary>
        public PrimeTissueGripperOrchestration(IRobotProvider robot, IEventSender eventSender)
        {
            // Both dependencies are checked here so a missing one fails at construction rather
            // than partway through a hardware run.
            this.robot = robot ?? throw new ArgumentNullException(nameof(robot));
            this.eventSender = eventSender ?? throw new ArgumentNullException(nameof(eventSender));
        }

        private bool _isTissueComponentPickSuccess = false;

        /// <summary>
        /// True when the requested quantity is picked from vasette or cryo container
        /// </summary>
        public bool IsTissueComponentPickSuccess => this._isTissueComponentPickSuccess;

        private void SetTissueComponentPickStatus(bool isSuccess)
        {
            this._isTissueComponentPickSuccess = isSuccess;
        }

        /// <inheritdoc/>
        public override void Execute()
        {
            // Captured before the try so the finally block can put it back whether the run
            // finishes or faults.
            var printStateBackup = this.robot.PrintState;
            try
            {
                this.robot.PrintState = PrintStates.Calibration;
                // Wait blocks this thread until the sequence ends, and any exception from the task
                // arrives wrapped in an AggregateException, which the catch block unwraps.
                this.ExecuteAsync(default(CancellationToken)).Wait();
                this.Status = OrchestratalStatus.Finished;
            }
            catch (Exception ex)
            {
                if (ex is AggregateException aex)
                {
                    // Walks down nested aggregates:
                    // AggregateException(AggregateException(InvalidOperationException)) ends with
                    // ex set to the InvalidOperationException, so its message is what gets logged
                    // and reported.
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

                // lets send the error onto the eventaggregator that there was an exception, UI will need to pick this up!
                this.eventSender.SendEvent(new BabEvent(logMessage, BabEvent.SeverityLevel.Error));
            }
            finally
            {
                // Restored only if the state is still Calibration, so a different state set by
                // other code during the run is kept.
                if (this.robot.PrintState == PrintStates.Calibration)
                    this.robot.PrintState = printStateBackup;
            }
        }

        /// <summary>
        /// Primes pump for tissue gripper.
        /// </summary>
        private async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            this.log.Info("Loading config.");
            this.robot.StepDescription = "Loading config.";
            var config = await AutomatedTissueAssemblyConfiguration.LoadAsync(Paths.TissueAssembly);
            var tissueAssemblyWorkingArea = new TissueAssemblyWorkingArea(config.WorkingAreaMinPoint, config.WorkingAreaMaxPoint);
            var primingPlacement = config.TissueGripperPumpPrimingPlacement;

            // A placement whose U, V and W all read zero is rejected before any workstation query
            // or motion happens.
            this.ThrowIfZeroCoordinate(nameof(primingPlacement), primingPlacement.UVW);

            // check whether we have a valid configuration with reagent boat before moving
            this.log.Info("Determining tissue assembly workstation status...");
            var tissueAssemblyWorkstationClient = new TissueAssemblyWorkstationClient(new Uri(config.TissueAssemblyWorkstationServiceUri));
            // The status call is awaited before the robot moves, so the boat checks below see the
            // workstation's current report.
            var status = await tissueAssemblyWorkstationClient.GetStatusAsync();

            // should only blindly pump if there is a loaded reagent boat in the waste bay
            if (status.BoatState != TissueComponentBoatState.Loaded)
                throw new InvalidOperationException("Invalid reagent boat state.");

            // Both boat checks run before any movement, so the pump only ever runs with a loaded
            // boat positioned at the waste bay.
            if (status.BoatPosition != TissueComponentBoatPosition.WasteBay)
                throw new InvalidOperationException("Must be positioned over the waste bay before attempting to prime.");

            // determining safe zone
            this.log.Info("Determining current position...");
            this.robot.StepDescription = "Determining current position...";
            // Read in coordinate space 1, the same space every MoveInLocal call below uses, so the
            // X, Y and U values carried over stay consistent.
            var currentPosition = this.robot.GetFullPositionAsSixAxisPoint(1);
            // Throws before PrepareToMove, leaving the robot untouched if it starts outside the
            // configured box.
            tissueAssemblyWorkingArea.ThrowIfOutside(currentPosition.XYZ);

            // move robot to safe z height and b = 0
            this.robot.PrepareToMove();
            this.robot.PowerHigh = this.robot.Robot.GetAllowedPowerLowSetting();

            this.log.Info("Moving to height...");
            this.robot.StepDescription = "Moving to height...";
            // Keeps the current X, Y and U and lifts Z to 2 below the working area's top; with a
            // max Z of 100 the travel height is 98.
            var intermediatePosition = new SixAxisPoint(
                new Point3d(currentPosition.XYZ.X, currentPosition.XYZ.Y, config.WorkingAreaMaxPoint.Z - 2d),
                new PointUVW(currentPosition.UVW.U, 0, 180));

            // The vertical lift runs at low speed and acceleration; lateral travel below switches
            // to the normal values.
            this.robot.Speed = ReadOnlyCalibration.Default.LowSpeed;
            this.robot.Acceleration = ReadOnlyCalibration.Default.LowAcceleration;
            this.robot.MoveInLocal(
                intermediatePosition.XYZ,
                intermediatePosition.UVW.ToPoint3d(),
                coordinateSpace: 1,
                arm: RobotPartArm.All);
            this.robot.WaitForStop();

            this.log.Info("Moving to the waste opening...");
            this.robot.StepDescription = "Moving to the waste opening...";
            // Same travel height as the lift, but over the priming placement's X and Y with that
            // placement's U, so the later descent is purely vertical.
            var targetPosition = new SixAxisPoint(
                new Point3d(primingPlacement.XYZ.X, primingPlacement.XYZ.Y, config.WorkingAreaMaxPoint.Z - 2d),
                new PointUVW(primingPlacement.UVW.U, 0, 180));

            this.robot.Speed = ReadOnlyCalibration.Default.Speed;
            this.robot.Acceleration = ReadOnlyCalibration.Default.Acceleration;
            this.robot.MoveInLocal(
                targetPosition.XYZ,
                targetPosition.UVW.ToPoint3d(),
                coordinateSpace: 1,
                arm: RobotPartArm.All);
            this.robot.WaitForStop();

            this.log.Info("Lowering to priming placement...");
            this.robot.StepDescription = "Lowering to priming placement...";

            this.robot.Speed = ReadOnlyCalibration.Default.LowSpeed;
            this.robot.Acceleration = ReadOnlyCalibration.Default.LowAcceleration;
            // Final descent at low speed to the exact configured placement, including its full
            // orientation.
            this.robot.MoveInLocal(
                primingPlacement.XYZ,
                primingPlacement.UVW.ToPoint3d(),
                coordinateSpace: 1,
                arm: RobotPartArm.All);
            this.robot.WaitForStop();

            var tissueGripperClient = new TissueGripperClient(new Uri(config.TissueGripperServiceBaseUri));
            // The pump starts only after WaitForStop confirms the robot has settled at the
            // placement.
            await tissueGripperClient.StartPumpAsync(PumpRotationalDirection.CLOCKWISE, config.TissueGripperPumpPrimingDutyCycle, config.TissueGripperPumpPwmFrequency, cancellationToken);

            // show the remaining priming time in ten steps while the pump runs
            var outterPrimingIncrement = config.TissueGripperPumpPrimingDurationSeconds / 10d;
            // Each pass reports the remaining time before subtracting one increment; a 30 s
            // duration gives increments of 3 s and messages 30, 27 … 3, and the ten delays add up
            // to 30 s.
            var remainingPrimingTimeSeconds = config.TissueGripperPumpPrimingDurationSeconds;
            for (var i = 0; i < 10; ++i)
            {
                var message = $"Priming in progress (duty cycle = {config.TissueGripperPumpPrimingDutyCycle}%)... {remainingPrimingTimeSeconds}s.";
                this.log.Info(message);
                this.robot.StepDescription = message;
                remainingPrimingTimeSeconds -= outterPrimingIncrement;

                await Task.Delay(TimeSpan.FromSeconds(outterPrimingIncrement));
            }

            // Runs only after all ten delays complete; the robot then returns at low speed to the
            // travel-height point above the placement.
            await tissueGripperClient.StopPumpAsync();
            this.log.Info("Raising to intermediate position...");
            this.robot.StepDescription = "Moving to the waste opening...";

            this.robot.Speed = ReadOnlyCalibration.Default.LowSpeed;
            this.robot.Acceleration = ReadOnlyCalibration.Default.LowAcceleration;
            this.robot.MoveInLocal(
                targetPosition.XYZ,
                targetPosition.UVW.ToPoint3d(),
                coordinateSpace: 1,
                arm: RobotPartArm.All);
            this.robot.WaitForStop();
        }

        /// <summary>
        /// double.Epsilon is the smallest positive double, so Math.Abs(x) &lt; double.Epsilon holds
        /// only when x is exactly zero. The check throws only if all three of U, V and W are zero;
        /// any single nonzero value passes.
        /// </summary>
        private void ThrowIfZeroCoordinate(string name, PointUVW coordinate)
        {
            if (Math.Abs(coordinate.U) < double.Epsilon
                && Math.Abs(coordinate.V) < double.Epsilon
                && Math.Abs(coordinate.W) < double.Epsilon)
            {
                throw new InvalidOperationException($"Minimum and maximum {name} coordinate = (0,0,0) in Assembly.config");
            }
        }
    }
}
