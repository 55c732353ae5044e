/*
 * Places the component held in the gripper tip onto a named assembly site, but only when the
 * previous sibling is a pick orchestration that reported success. The async sequence mirrors
 * picking: load configuration, find the site, require a tip-soaked and retracted boat, approach by
 * path or a height-only move, fine-tune to the pre-assembly pose, descend, then loop on
 * bore-alignment offsets, nudging the tool in X and Y around an anchor. Once aligned within
 * tolerance, it runs the pump clockwise, moves the tip by a configured Z amount, waits and stops
 * the pump. Missed detection and an out-of-reach target are logged and end as Finished; a
 * detection error or any other exception makes the run Faulted.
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
    public sealed class PlaceTissueComponentOrchestration : Components.Orchestration
    {
        private readonly ILog log = LogManager.GetLogger(typeof(PlaceTissueComponentOrchestration));
        private readonly IRobotProvider robot;
        private readonly TissueAssemblyPathFollower pathFollower;
        private readonly string assemblySiteName;

        /// <summary>
        /// The robot's tool coordinate space, as picking uses it.
        /// </summary>
        private const int TOOL_NUM = 1;

        /// <summary>
        /// The site name defaults to empty and is not checked here; a name with no matching site
        /// surfaces as KeyNotFoundException when Execute runs.
        /// </summary>
        public PlaceTissueComponentOrchestration(IRobotProvider robot, string assemblySiteName = "")
        {
            this.robot = robot ?? throw new ArgumentNullException(nameof(robot));

            pathFollower = new TissueAssemblyPathFollower(robot, ReadOnlyCalibration);

            this.assemblySiteName = assemblySiteName;
        }

        public override void Execute()
        {
            try
            {
                // Depends on call order: the previous sibling must be a pick orchestration that
                // has already run, because its flag is read here; any other sibling throws inside
                // the try and faults this orchestration.
                PickTissueComponentOrchestration previousOrchestration = PreviousSibling as PickTissueComponentOrchestration;

                if (previousOrchestration == null)
                {
                    throw new InvalidOperationException("Tissue pick orchestration expected; Actual=" + PreviousSibling?.GetType().FullName);
                }

                // A failed pick skips all motion, yet Status is still set to Finished below.
                if (previousOrchestration.IsTissueComponentPickSuccess)
                {
                    Task task = TaskExecute();
                    task.Wait();
                }
                else
                {
                    log.Error("Skipping tissue places orchestration because the tissue pick orchestration was unsuccessful");
                }

                Status = OrchestratalStatus.Finished;
            }
            catch (Exception ex)
            {
                // Unwraps nested AggregateException from Wait to report the innermost cause; here
                // the failure is only logged and raised through OnExceptionThrown, with no event
                // sender involved.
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

                FireOnExceptionThrown(new OrchestrationException(this, ex.Message));

                Status = OrchestratalStatus.Faulted;
            }
        }

        private async Task TaskExecute(CancellationToken cancellationToken = default(CancellationToken))
        {
            log.Info("Loading configuration...");
            robot.StepDescription = "Loading configuration...";

            AutomatedTissueAssemblyConfiguration configuration = await AutomatedTissueAssemblyConfiguration.LoadAsync(Paths.TissueAssembly).ConfigureAwait(false);
            TissueAssemblyWorkingArea workingArea = new TissueAssemblyWorkingArea(configuration.WorkingAreaMinPoint, configuration.WorkingAreaMaxPoint);

            // Exact-name match; the first site wins and later duplicates are ignored.
            TissueAssemblySite site = configuration.AssemblySites.FirstOrDefault(IsAssemblySite);
            if (site == null)
            {
                throw new KeyNotFoundException("Assembly site " + assemblySiteName + " not found in configuration.");
            }

            SixAxisPoint placementPointBefore = site.ToolPlacementBeforeAssembly;

            ValidateBeforePlacingPlacementPoint(nameof(placementPointBefore), placementPointBefore.UVW);

            log.Info("Get workstation status...");
            TissueAssemblyWorkstationClient tissueAssemblyWorkstationClient = new TissueAssemblyWorkstationClient(new Uri(configuration.TissueAssemblyWorkstationServiceUri));
            WorkstationStatus workstationStatus = await tissueAssemblyWorkstationClient.GetStatusAsync().ConfigureAwait(false);
            // The boat must be tip-soaked and retracted, where picking needs the picking position,
            // before the robot moves over the site.
            if (workstationStatus.BoatState != TissueComponentBoatState.TipSoaked)
            {
                throw new InvalidOperationException("Assembly site boat must have a soaked tip.");
            }

            if (workstationStatus.BoatPosition != TissueComponentBoatPosition.Retracted)
            {
                throw new InvalidOperationException("The assembly boat must be retracted.");
            }

            log.Info("Get robot tool position...");
            robot.StepDescription = "Get robot tool position...";

            SixAxisPoint currentRobotToolPlacement = robot.GetFullPositionAsSixAxisPoint(TOOL_NUM);
            // The same height-only intermediate target as picking: current X, Y and orientation at
            // the pre-assembly Z.
            SixAxisPoint placementPointAfter = new SixAxisPoint(new Point3d(currentRobotToolPlacement.XYZ.X, currentRobotToolPlacement.XYZ.Y, placementPointBefore.XYZ.Z), currentRobotToolPlacement.UVW.ToPoint3d());

            workingArea.ThrowIfOutside(currentRobotToolPlacement.XYZ);

            TissueGripperClient tissueGripperClient = new TissueGripperClient(new Uri(configuration.TissueGripperServiceBaseUri));

            robot.PrepareToMove();

            if (string.IsNullOrWhiteSpace(site.ApproachPathName) == false)
            {
                log.Info("Approaching using path " + site.Name + "...");

                robot.StepDescription = "Approaching using path " + site.Name + "...";

                robot.PowerHigh = robot.Robot.GetAllowedPowerLowSetting();

                // FollowPathAsync runs synchronously, so the fine-tune move below starts only after
                // the path has finished.
                pathFollower.FollowPathAsync(site.ApproachPathName);
            }
            else if (currentRobotToolPlacement.XYZ.Distance(placementPointAfter.XYZ) >= 1)
            {
                log.Info("Moving to placement point " + site.Name + "...");

                robot.PowerHigh = robot.Robot.GetAllowedPowerLowSetting();
                robot.Speed = configuration.TissueGripperPickSpeed;
                robot.Acceleration = ReadOnlyCalibration.Default.LowAcceleration;

                robot.MoveInLocal(placementPointAfter.XYZ, placementPointAfter.UVW.ToPoint3d(), TOOL_NUM);
                robot.WaitForStop();
            }

            log.Info("Fine tune to tool placement " + site.Name + "...");

            robot.PowerHigh = robot.Robot.GetAllowedPowerLowSetting();
            robot.Speed = ReadOnlyCalibration.Default.Speed;
            robot.Acceleration = ReadOnlyCalibration.Default.Acceleration;

            robot.MoveInLocal(placementPointBefore.XYZ, placementPointBefore.UVW.ToPoint3d(), TOOL_NUM);
            robot.WaitForStop();

            // A positive LowerToPlaceDistance lowers the tool; zero skips the drop and leaves the
            // calibration speed and acceleration set for later moves.
            double dropDistance = -site.LowerToPlaceDistance;

            if (Math.Abs(dropDistance) > double.Epsilon)
            {
                log.Info($"Dropping {dropDistance}mm towards {site.Name}");

                robot.Speed = configuration.TissueGripperPickSpeed;
                robot.Acceleration = ReadOnlyCalibration.Default.LowAcceleration;

                robot.LinearRelativeMoveInLocal(TOOL_NUM, 0, 0, dropDistance, 0, 0, 0, 0, 0, 0);

                robot.WaitForStop();
            }

            // Anchor for all corrections; targets are capped to
            // MaximumTissueGripperDistanceFromSource around it, the same limit picking uses.
            SixAxisPoint positionBefore = robot.GetFullPositionAsSixAxisPoint(TOOL_NUM);

            TissueAssemblyInferenceClient client = new TissueAssemblyInferenceClient(new Uri(configuration.TissueAssemblyInferenceServiceBaseUri));

            // Execute passes no token, so this never cancels; every exit is a break or a thrown
            // exception.
            while (cancellationToken.IsCancellationRequested == false)
            {
                if (configuration.IsDiagnosticOutputEnabled == true)
                {
                    // When diagnostics are enabled, both images are fetched on every pass before
                    // the alignment request.
                    byte[] colonyDetectionDiagnosticImageData = await client.GetColonyDetectionDiagnosticImageAsync(cancellationToken).ConfigureAwait(false);
                    byte[] toolCameraDiagnosticImageData = await client.CaptureToolCameraImage(cancellationToken).ConfigureAwait(false);
                    WriteDiagnosticFiles(colonyDetectionDiagnosticImageData, toolCameraDiagnosticImageData);
                }

                // An Error response throws and faults the orchestration, while NoMandrelDetected
                // only warns and ends Finished with nothing placed.
                BoreAlignmentResults results = await client.GetPlacementBoreAlignmentResultsAsync(cancellationToken).ConfigureAwait(false);
                if (results.ResponseType == BoreAlignmentResponseType.Error)
                {
                    throw new Exception("Error detecting colony: " + results.ErrorMessage);
                }
                else if (results.ResponseType == BoreAlignmentResponseType.NoMandrelDetected)
                {
                    log.Warn("Center not detected.");
                    break;
                }

                log.Info("Got corrective move as follows: " + $"X={results.XOffset}; Y={results.YOffset}");

                currentRobotToolPlacement = robot.GetFullPositionAsSixAxisPoint(TOOL_NUM);

                // X is negated and Y applied as given; a tool at (10, 20) with offsets X=-1, Y=0.5
                // gives a target of (11, 20.5).
                Point3d moveUntilCorrected = currentRobotToolPlacement.XYZ + new Point3d(-results.XOffset, results.YOffset, 0);

                Point3d movementUntilCorrected = moveUntilCorrected - positionBefore.XYZ;

                Vector3D movement = new Vector3D(movementUntilCorrected.X, movementUntilCorrected.Y, 0);

                // A zero movement falls back to the X axis scaled by zero, which keeps the target
                // at the anchor.
                UnitVector3D movementUnitVector = movement.Length >= float.Epsilon ? movement.Normalize() : UnitVector3D.XAxis;

                double movementMagnitudeMillimeters = movement.Length;

                // Example: an anchor at (10, 20) and a target at (13, 24) give a 5 mm movement;
                // with a maximum of 3 it becomes (1.8, 2.4), so the capped target is (11.8, 22.4).
                if (movementMagnitudeMillimeters > configuration.MaximumTissueGripperDistanceFromSource)
                {
                    movementMagnitudeMillimeters = configuration.MaximumTissueGripperDistanceFromSource;
                }

                Vector3D cappedMovement = movementUnitVector.ScaleBy(movementMagnitudeMillimeters);

                Point3d positionAfter = new Point3d(positionBefore.XYZ.X + cappedMovement.X, positionBefore.XYZ.Y + cappedMovement.Y, positionBefore.XYZ.Z);

                // The tool moves again while the capped correction is at least the minimum;
                // otherwise the loop ends by placing or giving up.
                if (currentRobotToolPlacement.XYZ.Distance(positionAfter) >= configuration.MinimumTissueGripperCorrectiveMovementDistance)
                {
                    Point3d realMovement = positionAfter - currentRobotToolPlacement.XYZ;

                    log.Info("Moving by " + $"X={realMovement.X}; Y={realMovement.Y}");

                    robot.LinearRelativeMoveInLocal(TOOL_NUM, realMovement.X, realMovement.Y, 0, 0, 0, 0, 0, 0, 0);
                    robot.WaitForStop();
                }
                else
                {
                    // Compared with the uncapped target, so a correction cut short by the cap
                    // takes the give-up branch when the gap exceeds tolerance.
                    double distanceFromTargetPoint = currentRobotToolPlacement.XYZ.Distance(moveUntilCorrected);

                    if (distanceFromTargetPoint < configuration.TissueGripperPositionTolerance)
                    {
                        log.Info($"Placement position is close enough - Distance={distanceFromTargetPoint}; Tolerance={configuration.TissueGripperPositionTolerance}");

                        // Clockwise (push) rotation pushes the component out of the tip.
                        await tissueGripperClient.StartPumpAsync(PumpRotationalDirection.CLOCKWISE, configuration.TissueGripperPlacePumpDutyCycle, configuration.TissueGripperPumpPwmFrequency).ConfigureAwait(false);

                        // Relative Z move by the configured amount while the pump runs; both its
                        // sign and its size come straight from configuration.
                        double surfaceTensionMitigativeZChange = configuration.MillimetersToPushTheTipIntoTheAssemblySurface;
                        robot.LinearRelativeMoveInLocal(TOOL_NUM, 0, 0, surfaceTensionMitigativeZChange, 0, 0, 0, 0, 0, 0);
                        robot.WaitForStop();

                        log.Info($"Pumping component off...");

                        // The wait uses the placing pump duration in seconds from configuration.
                        await Task.Delay(TimeSpan.FromSeconds(configuration.TissueGripperPlacePumpDurationSeconds)).ConfigureAwait(false);
                        // The pump is stopped only after the configured duration, and then the
                        // loop ends.
                        await tissueGripperClient.StopPumpAsync().ConfigureAwait(false);

                        break;
                    }
                    else
                    {
                        // An out-of-reach target is only warned about, so the run still ends
                        // Finished without an exception.
                        double movementDistanceMillimeters = positionBefore.XYZ.Distance(moveUntilCorrected);
                        log.Warn($"Cannot correct placement position; Distance={movementDistanceMillimeters}; Max={configuration.MaximumTissueGripperDistanceFromSource}");
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Throws when the pre-assembly orientation is within double.Epsilon of zero on all three
        /// axes.
        /// </summary>
        private void ValidateBeforePlacingPlacementPoint(string name, PointUVW points)
        {
            if (Math.Abs(points.U) < double.Epsilon && Math.Abs(points.V) < double.Epsilon && Math.Abs(points.W) < double.Epsilon)
            {
                throw new InvalidOperationException("Tool placement " + name + "...");
            }
        }

        /// <summary>
        /// Each name takes its own DateTime.Now, so the two timestamps can differ; an existing file
        /// with the same name is overwritten.
        /// </summary>
        private void WriteDiagnosticFiles(byte[] colonyDetectionDiagnosticImage, byte[] toolCameraImage)
        {
            File.WriteAllBytes(Path.Combine(Paths.Diagnostics, $"assembly_{DateTime.Now:yyyyMMdd_HHmmss_fff}.jpeg"), toolCameraImage);
            File.WriteAllBytes(Path.Combine(Paths.Diagnostics, $"colony_detection_{DateTime.Now:yyyyMMdd_HHmmss_fff}.jpeg"), colonyDetectionDiagnosticImage);
        }

        /// <summary>
        /// Exact string comparison of the site's Name with the configured site name.
        /// </summary>
        private bool IsAssemblySite(TissueAssemblySite a)
        {
            return a.Name == assemblySiteName;
        }
    }
}
