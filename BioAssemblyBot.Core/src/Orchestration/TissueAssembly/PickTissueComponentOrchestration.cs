/*
 * Picks one tissue component from a named component source and records whether the pick worked.
 * Execute blocks on the async sequence, which runs in order: load configuration, find the source,
 * require a boat with a soaked tip in the picking position, approach by path or by a height-only
 * move, fine-tune to the pre-pick pose, and descend. It then repeatedly asks the inference service
 * for a bore-alignment offset and nudges the tool in X and Y around an anchor position. Once the
 * tool is within tolerance, it runs the pump counterclockwise, lowers the tip, waits and sets the
 * success flag that the following place orchestration reads. Failed detection and uncorrectable
 * offsets leave the flag false but still end as Finished; only exceptions make the run Faulted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using CALBETOR.Core.Geometry;
using Calbetor.Data.TissueAssembly;
using Calbetor.Hardware.TissueAssembly.Workstation;
using Calbetor.Hardware.TissueAssembly.Workstation.Models;
using Calbetor.Hardware.TissueGripper.Core;
using Calbetor.Hardware.TissueGripper.Core.Models;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Provider;
using log4net;
using MathNet.Spatial.Euclidean;

namespace BioAssemblyBot.Core.Orchestration.TissueAssembly
{
    public sealed class PickTissueComponentOrchestration : Components.Orchestration
    {
        private readonly ILog log = LogManager.GetLogger(typeof(PickTissueComponentOrchestration));
        private readonly IRobotProvider robot;
        private readonly IEventSender eventSender;
        private readonly TissueAssemblyPathFollower pathFollower;
        private readonly string componentSourceName;
        /// <summary>
        /// Starts false and stays false unless the pump-and-lower step completes; exposed through
        /// IsTissueComponentPickSuccess.
        /// </summary>
        private bool success;

        /// <summary>
        /// A null robot or event sender throws ArgumentNullException, and so does a null, empty or
        /// whitespace source name, checked after it is assigned.
        /// </summary>
        public PickTissueComponentOrchestration(IRobotProvider robot, IEventSender eventSender, string componentSourceName)
        {
            this.robot = robot ?? throw new ArgumentNullException(nameof(robot));
            this.eventSender = eventSender ?? throw new ArgumentNullException(nameof(eventSender));

            pathFollower = new TissueAssemblyPathFollower(robot, ReadOnlyCalibration);

            this.componentSourceName = componentSourceName;
            if (string.IsNullOrWhiteSpace(this.componentSourceName))
            {
                throw new ArgumentNullException(nameof(componentSourceName));
            }
        }

        /// <summary>
        /// The place orchestration that follows reads this to decide whether to run at all; it
        /// stays false if Execute faulted before the correction loop.
        /// </summary>
        public bool IsTissueComponentPickSuccess => success;

        private void SetSuccess(bool value)
        {
            success = value;
        }

        /// <summary>
        /// Wait blocks until the whole sequence returns, so Status becomes Finished whether the
        /// pick succeeded or not.
        /// </summary>
        public override void Execute()
        {
            try
            {
                Task task = TaskExecute();
                task.Wait();

                Status = OrchestratalStatus.Finished;
            }
            catch (Exception ex)
            {
                // Wait wraps failures in AggregateException, possibly nested; walking down
                // InnerException reaches the first non-aggregate cause, so the logged and reported
                // message is the real one rather than the wrapper's text.
                if (ex is AggregateException aggregateException)
                {
                    while (aggregateException.InnerException is AggregateException innerAggregateException)
                    {
                        aggregateException = innerAggregateException;
                    }

                    ex = aggregateException.InnerException;
                }

                string message = "TASK FAILED: " + ex.Message;

                log.Error(message, ex);

                // The failure goes to the log, to the OnExceptionThrown event and, after Status is
                // set to Faulted, to the event sender as an error-severity BabEvent.
                FireOnExceptionThrown(new OrchestrationException(this, ex.Message));

                Status = OrchestratalStatus.Faulted;

                eventSender.SendEvent(new BabEvent(message, BabEvent.SeverityLevel.Error));
            }
        }

        /// <summary>
        /// Execute passes no token, so the token is never cancelled and the correction loop ends
        /// only through its returns or an exception.
        /// </summary>
        private async Task TaskExecute(CancellationToken cancellationToken = default(CancellationToken))
        {
            log.Info("Loading configuration...");
            robot.StepDescription = "Loading configuration...";

            AutomatedTissueAssemblyConfiguration configuration = await AutomatedTissueAssemblyConfiguration.LoadAsync(Paths.TissueAssembly).ConfigureAwait(false);
            TissueAssemblyWorkingArea workingArea = new TissueAssemblyWorkingArea(configuration.WorkingAreaMinPoint, configuration.WorkingAreaMaxPoint);

            // Names must match exactly; the first match wins, and no match throws
            // KeyNotFoundException before anything moves.
            TissueComponentSource componentSource = configuration.ComponentSources.FirstOrDefault(IsComponentSource);
            if (componentSource == null)
            {
                throw new KeyNotFoundException("Component source " + componentSourceName + " not found in configuration.");
            }

            SixAxisPoint placementPointBefore = componentSource.ToolPlacementBeforePicking;

            ValidateBeforePickingPlacementPoint(nameof(placementPointBefore), placementPointBefore.UVW);

            log.Info("Get workstation status...");
            TissueAssemblyWorkstationClient assemblyWorkstationClient = new TissueAssemblyWorkstationClient(new Uri(configuration.TissueAssemblyWorkstationServiceUri));
            WorkstationStatus workstationStatus = await assemblyWorkstationClient.GetStatusAsync().ConfigureAwait(false);
            // Both boat checks run before any motion, so a wrong boat state or position throws
            // with the robot untouched.
            if (workstationStatus.BoatState != TissueComponentBoatState.TipSoaked)
            {
                throw new InvalidOperationException("Component source boat must have a soaked tip.");
            }

            if (workstationStatus.BoatPosition != TissueComponentBoatPosition.Picking)
            {
                throw new InvalidOperationException("Component source boat must be in the picking position.");
            }

            log.Info("Get robot tool position...");
            robot.StepDescription = "Get robot tool position...";

            SixAxisPoint currentRobotToolPlacement = robot.GetFullPositionAsSixAxisPoint(1);
            // Intermediate target at the tool's current X, Y and orientation but at the pre-pick
            // Z, so the direct move changes only height; a tool at (120, 40, 80) with a pre-pick Z
            // of 30 gives (120, 40, 30).
            SixAxisPoint placementPoint = new SixAxisPoint(new Point3d(currentRobotToolPlacement.XYZ.X, currentRobotToolPlacement.XYZ.Y, placementPointBefore.XYZ.Z), currentRobotToolPlacement.UVW.ToPoint3d());

            // The current position is checked, not the target, so a robot that starts outside the
            // working area throws before moving.
            workingArea.ThrowIfOutside(currentRobotToolPlacement.XYZ);

            TissueGripperClient tipGripperSubsystemClient = new TissueGripperClient(new Uri(configuration.TissueGripperServiceBaseUri));

            // Suction is off during the approach; the pump starts again only once alignment is
            // within tolerance.
            await tipGripperSubsystemClient.StopPumpAsync().ConfigureAwait(false);

            robot.PrepareToMove();

            if (string.IsNullOrWhiteSpace(componentSource.ApproachPathName) == false)
            {
                log.Info("Approaching using path " + componentSource.Name + "...");

                robot.StepDescription = "Approaching using path " + componentSource.Name + "...";

                robot.PowerHigh = robot.Robot.GetAllowedPowerLowSetting();

                // FollowPathAsync runs synchronously, so the fine-tune move below starts only after
                // the path has finished.
                pathFollower.FollowPathAsync(componentSource.ApproachPathName);
            }
            else if (currentRobotToolPlacement.XYZ.Distance(placementPoint.XYZ) >= 1)
            {
                log.Info("Moving to placement point " + componentSource.Name + "...");

                robot.PowerHigh = robot.Robot.GetAllowedPowerLowSetting();
                robot.Speed = configuration.TissueGripperPickSpeed;
                robot.Acceleration = ReadOnlyCalibration.Default.LowAcceleration;

                robot.MoveInLocal(placementPoint.XYZ, placementPoint.UVW.ToPoint3d(), 1);
                robot.WaitForStop();
            }

            log.Info("Fine tune to tool placement " + componentSource.Name + "...");

            robot.PowerHigh = robot.Robot.GetAllowedPowerLowSetting();
            robot.Speed = ReadOnlyCalibration.Default.Speed;
            robot.Acceleration = ReadOnlyCalibration.Default.Acceleration;

            robot.MoveInLocal(placementPointBefore.XYZ, placementPointBefore.UVW.ToPoint3d(), 1);
            robot.WaitForStop();

            // Negated so that a positive LowerToDetectDistance lowers the tool; zero skips the
            // drop.
            double dropDistance = -componentSource.LowerToDetectDistance;

            if (Math.Abs(dropDistance) > double.Epsilon)
            {
                log.Info($"Dropping {dropDistance}mm towards {componentSource.Name}");

                robot.Speed = configuration.TissueGripperPickSpeed;
                robot.Acceleration = ReadOnlyCalibration.Default.LowAcceleration;

                robot.LinearRelativeMoveInLocal(1, 0, 0, dropDistance, 0, 0, 0, 0, 0, 0);

                robot.WaitForStop();
            }

            // Anchor for the correction loop: every target is measured from here, so total
            // sideways drift stays within MaximumTissueGripperDistanceFromSource however many
            // passes run.
            SixAxisPoint positionBefore = robot.GetFullPositionAsSixAxisPoint(1);

            TissueAssemblyInferenceClient client = new TissueAssemblyInferenceClient(new Uri(configuration.TissueAssemblyInferenceServiceBaseUri));

            while (cancellationToken.IsCancellationRequested == false)
            {
                if (configuration.IsDiagnosticOutputEnabled == true)
                {
                    byte[] toolCameraDiagnosticImageData = await client.CaptureToolCameraImage(cancellationToken).ConfigureAwait(false);
                    WriteDiagnosticFiles(toolCameraDiagnosticImageData);
                }

                // Error and NoRingDetected both return without an exception, leaving the flag
                // false.
                BoreAlignmentResults results = await client.GetPickUpBoreAlignmentResultsAsync(cancellationToken).ConfigureAwait(false);
                if (results.ResponseType == BoreAlignmentResponseType.Error)
                {
                    string message = "Error detecting vessel.";
                    if (!string.IsNullOrWhiteSpace(results.ErrorMessage))
                    {
                        message += " " + results.ErrorMessage;
                    }
                    log.Error(message);
                    SetSuccess(false);
                    return;
                }
                else if (results.ResponseType == BoreAlignmentResponseType.NoRingDetected)
                {
                    log.Error("Center not detected.");
                    SetSuccess(false);
                    return;
                }

                log.Info("Got corrective move as follows: " + $"X={results.XOffset}; Y={results.YOffset}");

                currentRobotToolPlacement = robot.GetFullPositionAsSixAxisPoint(1);

                // Target implied by the camera, with the X offset subtracted and the Y offset
                // added; a tool at (100, 50) with offsets X=2, Y=1 gives (98, 51).
                Point3d moveUntilCorrected = currentRobotToolPlacement.XYZ + new Point3d(-results.XOffset, results.YOffset, 0);

                // Expressed relative to the anchor rather than the current position: with the
                // anchor at (100, 50) this is (-2, 1).
                Point3d movementUntilCorrected = moveUntilCorrected - positionBefore.XYZ;

                Vector3D movement = new Vector3D(movementUntilCorrected.X, movementUntilCorrected.Y, 0);

                // A zero-length vector cannot be normalized, so the X axis stands in; it is scaled
                // by zero, so the target stays at the anchor.
                UnitVector3D movementUnitVector = movement.Length >= float.Epsilon ? movement.Normalize() : UnitVector3D.XAxis;

                double movementMagnitudeMillimeters = movement.Length;

                // Caps the drift from the anchor: (-2, 1) has a length of about 2.236, and with a
                // maximum of 2 it scales to about (-1.789, 0.894).
                if (movementMagnitudeMillimeters > configuration.MaximumTissueGripperDistanceFromSource)
                {
                    movementMagnitudeMillimeters = configuration.MaximumTissueGripperDistanceFromSource;
                }

                Vector3D cappedMovement = movementUnitVector.ScaleBy(movementMagnitudeMillimeters);

                // Z stays at the anchor height so corrections only slide sideways; in the example
                // the target becomes (98.211, 50.894).
                Point3d positionAfter = new Point3d(positionBefore.XYZ.X + cappedMovement.X, positionBefore.XYZ.Y + cappedMovement.Y, positionBefore.XYZ.Z);

                // A capped target at least the minimum distance away triggers a relative move and
                // another pass; a shorter one ends the loop through the branch below.
                if (currentRobotToolPlacement.XYZ.Distance(positionAfter) >= configuration.MinimumTissueGripperCorrectiveMovementDistance)
                {
                    Point3d realMovement = positionAfter - currentRobotToolPlacement.XYZ;

                    log.Info("Moving by " + $"X={realMovement.X}; Y={realMovement.Y}");

                    robot.LinearRelativeMoveInLocal(1, realMovement.X, realMovement.Y, 0, 0, 0, 0, 0, 0, 0);
                    robot.WaitForStop();
                }
                else
                {
                    // Measured against the uncapped target, so a tool held back by the cap is
                    // still judged against where the camera says it should be.
                    double distanceFromTargetPoint = currentRobotToolPlacement.XYZ.Distance(moveUntilCorrected);

                    if (distanceFromTargetPoint < configuration.TissueGripperPositionTolerance)
                    {
                        log.Info($"Placement position is close enough - {distanceFromTargetPoint}; Tolerance={configuration.TissueGripperPositionTolerance}");

                        await tipGripperSubsystemClient.StartPumpAsync(PumpRotationalDirection.COUNTERCLOCKWISE, configuration.TissueGripperPickPumpDutyCycle, configuration.TissueGripperPumpPwmFrequency).ConfigureAwait(false);

                        // Lowers by LowerToPickDistance with the pump already drawing, at the
                        // speed the earlier steps left set.
                        robot.LinearRelativeMoveInLocal(1, 0, 0, -componentSource.LowerToPickDistance, 0, 0, 0, 0, 0, 0);
                        robot.WaitForStop();

                        // The pump keeps running through the configured wait, and the flag is set
                        // only after it.
                        await Task.Delay(TimeSpan.FromSeconds(configuration.TissueGripperPickPumpDurationSeconds)).ConfigureAwait(false);

                        SetSuccess(true);
                        return;
                    }
                    else
                    {
                        // Logs the distance from the anchor to the uncapped target, which shows
                        // how far past the maximum the requested correction reached.
                        double movementDistanceMillimeters = positionBefore.XYZ.Distance(moveUntilCorrected);
                        log.Error($"Cannot correct colony position; Distance={movementDistanceMillimeters}; Max={configuration.MaximumTissueGripperDistanceFromSource}");
                        SetSuccess(false);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Throws InvalidOperationException when U, V and W are all within double.Epsilon of zero;
        /// any one non-zero axis passes.
        /// </summary>
        private void ValidateBeforePickingPlacementPoint(string name, PointUVW points)
        {
            if (Math.Abs(points.U) < double.Epsilon && Math.Abs(points.V) < double.Epsilon && Math.Abs(points.W) < double.Epsilon)
            {
                throw new InvalidOperationException("Tool placement " + name + "...");
            }
        }

        /// <summary>
        /// File names carry local time to the millisecond; a capture within the same millisecond
        /// overwrites the earlier file.
        /// </summary>
        private void WriteDiagnosticFiles(byte[] toolCameraImage)
        {
            File.WriteAllBytes(Path.Combine(Paths.Diagnostics, $"picking_{DateTime.Now:yyyyMMdd_HHmmss_fff}.jpeg"), toolCameraImage);
        }

        private bool IsComponentSource(TissueComponentSource a)
        {
            return a.Name == componentSourceName;
        }
    }
}
