using CALBETOR.Core.Geometry;
using CALBETOR.SingleCellDispense.Core.Models.Responses;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Orchestration.SingleCell.EventArgs;
using BioAssemblyBot.Core.SingleCell;
using BioAssemblyBot.Core.SingleCellStageProvider;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Calbetor.Data.SingleCell.ToolPath;
using ExtensionMethods = BioAssemblyBot.Core.Containers.SingleCell.ExtensionMethods;

namespace BioAssemblyBot.Core.Orchestration.SingleCell
{
    /// <summary>
    /// Single-cell orchestration that performs hardware controlled operations like
    /// Aspirate/Dispense via the SC DISP and the Hamilton syringe, and uses computer
    /// vision (i.e., CV) to check the state of the instrument.
    /// </summary>
    public sealed partial class FollowSingleCellPathOrchestration : PrintStateOrchestration
    {
        private async Task TryMoveToWaypointAsync(CancellationToken cancellationToken, string? key)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                const string error = "Eject attempt canceled before aspirate [media] or return home step.";

                Log.Info(error);

                throw new TaskCanceledException(error);
            }

            // Can be an empty uncoded location in search of a calibration value
            if (string.IsNullOrEmpty(key))
                return;

            // The position is read before the cancellation and key checks below are passed, so an
            // empty key returns without touching the robot.
            var currentPosition = new SixAxisPoint(Robot.GetFullPositionAsSixAxisPoint(1));

            // Always Allow
            if (!GetZTravelHeightKey(key, out var travelLocation, out var currentSafeHeight))
            {
                throw new Exception("Failed to move to " + key + ". Couldn't find transition waypoint, verify calibration.");
            }

            // Attempt to always be safe in a high Z location. So get the container above the deck and park Z there.
            if (currentPosition.XYZ.Z < travelLocation.XYZ.Z)
            {
                // Keeps X, Y and rotation and changes only Z, so the tip rises straight up before
                // any lateral move.
                var highZContainer = new SixAxisPoint(currentPosition);
                highZContainer.XYZ.Z = travelLocation.XYZ.Z;
                if (!Robot.MoveToPoint(highZContainer, 1, default(RobotPartArm)))
                {
                    throw new Exception("Failed to raise the tip to a safe height. " + string.Format("Point: X={0}, Y={1}, Z={2}. ", highZContainer.XYZ.X, highZContainer.XYZ.Y, highZContainer.XYZ.Z) + string.Format("Rotation: U={0}, V={1}, W={2}.", highZContainer.UVW.U, highZContainer.UVW.V, highZContainer.UVW.W));
                }
            }

            if (cancellationToken.IsCancellationRequested)
            {
                const string error = "Eject attempt canceled before moving to transition/above vial location.";

                Log.Info(error);

                throw new TaskCanceledException(error);
            }

            // Always Allow still
            if (!Robot.MoveToPoint(travelLocation, 1, default(RobotPartArm)))
            {
                throw new Exception("Failed to move the tip to the transition waypoint. " + string.Format("Point: X={0}, Y={1}, Z={2}. ", travelLocation.XYZ.X, travelLocation.XYZ.Y, travelLocation.XYZ.Z) + string.Format("Rotation: U={0}, V={1}, W={2}.", travelLocation.UVW.U, travelLocation.UVW.V, travelLocation.UVW.W));
            }

            if (cancellationToken.IsCancellationRequested)
            {
                const string error = "Eject attempt canceled before moving to the waypoint.";

                Log.Info(error);

                throw new TaskCanceledException(error);
            }

            // The order matters: the tip goes first to the travel height, then to the transition
            // waypoint, and only then to the safe-height point. Skipping a step could drag the tip
            // across the deck at working height.
            if (!Robot.MoveToPoint(currentSafeHeight, 1, default(RobotPartArm)))
            {
                // The coordinates reported here are those of travelLocation, not of the
                // currentSafeHeight point that failed.
                throw new Exception("Failed to move the tip to the waypoint. " + string.Format("Point: X={0}, Y={1}, Z={2}. ", travelLocation.XYZ.X, travelLocation.XYZ.Y, travelLocation.XYZ.Z) + string.Format("Rotation: U={0}, V={1}, W={2}.", travelLocation.UVW.U, travelLocation.UVW.V, travelLocation.UVW.W));
            }
        }

        private async Task TryPerformAspirateAsync(CancellationToken cancellationToken, string? key, double volumeInMicroliters, bool expectAspirateEvent, DateTime aspirateDuration)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                const string error = "Eject attempt canceled before aspirate.";

                Log.Info(error);

                throw new TaskCanceledException(error);
            }

            // Taken before the aspirate so the event carries the start time and a duration
            // covering the whole hardware call.
            var timestamp = DateTime.UtcNow;

            // aspirate media
            var aspirateResponse = await _singleCellProvider.TryAspirateAsync(cancellationToken, volumeInMicroliters, expectAspirateEvent, aspirateDuration);

            // The update is fired before the result is checked, so a failed aspirate is still
            // reported together with its log URLs.
            FireOnUpdate(new AspirateToolStatusEventArgs(Status, Guid.NewGuid(), aspirateResponse.HardwareAspiratedSuccessfully, AspirateOrDispenseLocation.MediaStation, timestamp, DateTime.UtcNow - timestamp, aspirateResponse.ImpedanceUrl, aspirateResponse.ImpedanceUrlExpirationDate, aspirateResponse.PumpPressureUrl, aspirateResponse.PumpPressureUrlExpirationDate, aspirateResponse.LogMessageUrl, aspirateResponse.LogMessageUrlExpirationDate));

            if (!aspirateResponse.HardwareAspiratedSuccessfully)
            {
                throw new Exception($"Failed to {nameof(SingleCellProvider.TryAspirateAsync)} a {volumeInMicroliters}ulL dose of media. {aspirateResponse.HumanReadableError}");
            }
            else if (expectAspirateEvent && !aspirateResponse.HasEvents)
            {
                throw new Exception(string.Format("Aspirate check failed.{0}Failed to aspirate a {1} uL dose of media.{2}", System.Environment.NewLine, volumeInMicroliters, System.Environment.NewLine)
                    + "The Hamilton microscope stage is supposed to see a media aspirate happen now."
                    + System.Environment.NewLine
                    + "No aspirate event was seen at waypoint '" + key + "'."
                    + System.Environment.NewLine
                    + "Verify the camera can see the channel at waypoint '" + key + "'."
                    + System.Environment.NewLine
                    + "Please troubleshoot and try again."
                    + System.Environment.NewLine
                    + "There are some system logs attached. Please reach out to your software supplier if the issue is not a setup issue as the aspirate was successful.");
            }

            // Runs after every successful aspirate whatever the key. When it fails, a pending
            // cancellation is reported as a cancellation instead of a stage failure.
            if (!await InitializeFocusYStageAsync(cancellationToken))
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    const string error = "Eject attempt canceled before initialize focus Y stage step.";

                    Log.Info(error);

                    throw new TaskCanceledException(error);
                }

                const string failedReason = "Failed to initialize focus stage after aspirate.";

                Log.Error(failedReason);

                throw new Exception(failedReason);
            }
        }

        private async Task TryClogBurstAsync(CancellationToken cancellationToken, bool performClogBurst)
        {
            // Both the caller's flag and the calibration must allow the burst; if either is false
            // this method does nothing, not even the cancellation check.
            if (performClogBurst && ReadOnlyCalibration.SingleCell.ClogBurstAllowed)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    const string error = "Eject attempt canceled before clog burst.";

                    Log.Info(error);

                    throw new TaskCanceledException(error);
                }

                // A fixed rate and pulse delay are used for every burst; none of the method's
                // parameters change them.
                var dispenseRate = 1f;

                var clogBurstPulseDelay = 20;

                if (!await _singleCellProvider.TryDispenseAsync(cancellationToken, dispenseRate, clogBurstPulseDelay))
                {
                    throw new Exception($"Failed to successfully burst during ejection with rate of {dispenseRate} and pulse delay {clogBurstPulseDelay}.");
                }
            }
        }

        /// <summary>
        /// Only the transition waypoint is visited on the way back; the safe-height point returned
        /// alongside it is discarded.
        /// </summary>
        private async Task TryReturnToStartPointAsync(CancellationToken cancellationToken, string? key)
        {
            // Can be an empty uncoded location in search of a calibration value
            if (string.IsNullOrEmpty(key))
                return;

            if (!GetZTravelHeightKey(key, out var travelLocation, out _))
            {
                throw new Exception("Failed to move to " + key + ". Couldn't find transition waypoint, verify calibration.");
            }

            if (cancellationToken.IsCancellationRequested)
            {
                const string error = "Eject attempt canceled before moving to transition/above vial location.";

                Log.Info(error);

                throw new TaskCanceledException(error);
            }

            if (!Robot.MoveToPoint(travelLocation, 1, default(RobotPartArm)))
            {
                throw new Exception("Failed to move the tip to the transition waypoint. " + string.Format("Point: X={0}, Y={1}, Z={2}. ", travelLocation.XYZ.X, travelLocation.XYZ.Y, travelLocation.XYZ.Z) + string.Format("Rotation: U={0}, V={1}, W={2}.", travelLocation.UVW.U, travelLocation.UVW.V, travelLocation.UVW.W));
            }
        }

        /// <summary>
        /// Moves to the waypoint for the given key, aspirates media via the Hamilton
        /// syringe, initializes the focus stage, optionally performs a clog burst and
        /// returns to the transition point.
        /// </summary>
        /// <param name="cancellationToken">
        /// Used to stop execution between the individual moves and hardware steps.
        /// </param>
        /// <param name="key">
        /// The calibration key of the waypoint; when empty no moves are made.
        /// </param>
        /// <param name="volumeInMicroliters">
        /// The target volume in microliters to aspirate.
        /// </param>
        /// <param name="expectAspirateEvent">
        /// Flag for whether or not the microscope stage should see the aspirate happen,
        /// will stop the protocol when true and no event was reported.
        /// </param>
        /// <param name="aspirateDuration">
        /// The timestamp for the length of an aspirate as determined from the event
        /// logger.
        /// </param>
        /// <param name="performClogBurst">
        /// Flag for whether a clog burst is performed after the aspirate, when the
        /// calibration allows it.
        /// </param>
        /// <returns></returns>
        /// <exception cref="TaskCanceledException"></exception>
        /// <exception cref="Exception"></exception>
        public async Task TryFollowWayPointAsync(CancellationToken cancellationToken, string? key, double volumeInMicroliters = 0.0, bool expectAspirateEvent = false, DateTime aspirateDuration = default, bool performClogBurst = false)
        {
            // Each step checks cancellation itself, and any thrown exception stops the remaining
            // steps. With an empty key the moves are skipped, but the aspirate and the clog burst
            // still run.
            await TryMoveToWaypointAsync(cancellationToken, key);
            // With the default volume of 0.0, an aspirate is still requested from the provider.
            await TryPerformAspirateAsync(cancellationToken, key, volumeInMicroliters, expectAspirateEvent, aspirateDuration);
            await TryClogBurstAsync(cancellationToken, performClogBurst);
            await TryReturnToStartPointAsync(cancellationToken, key);
        }

        /// <summary>
        /// Checks the readiness of the instrument: the internal hardware status of the
        /// dispenser and, when the lower left waypoint still needs initialization, the
        /// light tower and the focus camera.
        /// </summary>
        /// <param name="singleCellPathData">
        /// The path data whose lower left waypoints are checked for initialization.
        /// </param>
        /// <param name="singleCellProvider">
        /// The dispenser queried for its internal hardware status.
        /// </param>
        /// <param name="cancellationToken">
        /// Used to abort the status requests.
        /// </param>
        /// <param name="singleCellStageProvider">
        /// The stage queried for the light tower status and the focus score.
        /// </param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public async Task<SingleCellReadinessStatus> TryEjectFromClogAsync(SingleCellPathData singleCellPathData, ISingleCellProvider singleCellProvider, CancellationToken cancellationToken, ISingleCellStageProvider singleCellStageProvider)
        {
            var lowerLeftWayPoints = singleCellPathData.WayPoints.Where(LowerLeftFlag).ToList();
            // A waypoint needs initialization when its offset id is null, empty or equal to the
            // uninitialized marker. With no lower left waypoints at all, Any is false and the
            // camera checks are skipped.
            var lowerLeftIdNeedsInitialization = lowerLeftWayPoints.Any(w => string.IsNullOrEmpty(w.CurrentMicrometerAzimuthAndDistanceFromOffsetId) || w.CurrentMicrometerAzimuthAndDistanceFromOffsetId == ExtensionMethods.UninitializedNullReference);
            // Stays false on every failure path; it only becomes true once the status call
            // returns, so a caller can tell "not retrieved" from "retrieved but not functional".
            bool? hardwareStatusRetrieved = false;
            ToolStatusResponse? toolStatus = null;
            try
            {
                toolStatus = await singleCellProvider.GetInternalHardwareStatus(cancellationToken);
                Log.Info("Retrieved the internal hardware status of the single-cell dispenser.");
                hardwareStatusRetrieved = true;
            }
            catch (TaskCanceledException ex) when (!(ex.InnerException is TimeoutException))
            {
                Log.Info("Not connected to the single-cell dispenser for the hardware status. Defaulting hardware status to false.");
                hardwareStatusRetrieved = false;
            }
            catch (Exception ex)
            {
                Log.Error("Failed to retrieve the internal hardware status of the single-cell dispenser. " + string.Format("Message: {0} Inner exception: {1}", ex.Message, ex.InnerException));
                hardwareStatusRetrieved = false;
            }

            // Three-state results: true is ready, false is a device failure and null is unknown
            // because the request was canceled. Both stay false when the lower left waypoint is
            // already initialized and the checks are skipped.
            bool? cameraSettledAndUpdated = false;
            bool? fineFocusOk = false;

            if (!lowerLeftIdNeedsInitialization)
            {
                Log.Info("Lower left waypoint is already initialized. Skipping light tower and focus checks.");
            }
            else
            {
                Log.Info("Lower left waypoint needs initialization. Checking light tower and focus.");

                try
                {
                    var nullableComputerVisionResponse = await singleCellStageProvider.GetLightTowerStatusAsync(cancellationToken);
                    // Any returned value counts as settled; the content of the response is not
                    // inspected, only that it is present.
                    cameraSettledAndUpdated = nullableComputerVisionResponse.HasValue;
                }
                catch (TaskCanceledException ex) when (!(ex.InnerException is TimeoutException))
                {
                    Log.Info("Not connected to camera for light tower detection. Defaulting camera settled to unknown.");
                    cameraSettledAndUpdated = null;
                }
                catch
                {
                    Log.Info("Device failure in ejection at computer vision location. Defaulting camera settled to false.");
                    cameraSettledAndUpdated = false;
                }

                try
                {
                    await singleCellStageProvider.CaptureFocusYScoreAsync(cancellationToken);
                    // Reaching this line without an exception is what counts as focus being fine;
                    // the score itself is not compared against anything.
                    fineFocusOk = true;
                }
                catch (TaskCanceledException ex) when (!(ex.InnerException is TimeoutException))
                {
                    Log.Info("Focus capture failed to sense cells in lower left. Defaulting fine focus to unknown.");
                    fineFocusOk = null;
                }
                catch
                {
                    Log.Info("Failed to determine if the instrument is in normal imaging mode. Defaulting fine focus to false.");
                    fineFocusOk = false;
                }
            }

            // Only DispenseHeadFunctional and TTPVentusFunctional reach the status; when the
            // status request failed, or the response or its Status is null, both report false
            // rather than throwing.
            return new SingleCellReadinessStatus(hardwareStatusRetrieved, toolStatus?.Status?.DispenseHeadFunctional ?? false, toolStatus?.Status?.TTPVentusFunctional ?? false, cameraSettledAndUpdated, fineFocusOk, lowerLeftIdNeedsInitialization);
        }
    }
}
