/*
 * Runs one single-cell dispense into a microplate well at the end of a followed path, and holds
 * the helpers that send a rejected dispense to a waste station and run a dispense calibration.
 * RunAsync moves the pipette arm to the path's start point and then down into the well. It awaits
 * the wrapped dispense event and sorts the reported impedances against a fixed threshold to build
 * a success or anomaly message. It then saves the outcome and returns to the start point. The
 * methods share the robot, the event log, the tool-speed setting and the calibration values held
 * by the rest of this partial class.
 */
using Calbetor.Data.SingleCell.ToolPath;
using CALBETOR.Core.Geometry;
using CALBETOR.SingleCellDispense.Core.Models;
using CALBETOR.SingleCellDispense.Core.Models.Responses;
using BioAssemblyBot.Core.Containers;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.SingleCell;
using BioAssemblyBot.Core.SingleCell.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BioAssemblyBot.Core.Orchestration.SingleCell
{
    public sealed partial class FollowSingleCellPathOrchestration : PrintStateOrchestration
    {
        #region Public Methods

        /// <summary>
        /// Returns Success as true on its only return path; every failure leaves as an exception
        /// instead. WasDispenseSuccessful is true only when the response reports DispenseIsGood, so
        /// on return it holds true or false and never null. The caller must pass the path's first
        /// point in followPathStartPoint, because the arm goes there both before the dispense and
        /// after it.
        /// </summary>
        public async Task<(bool Success, bool? WasDispenseSuccessful)> RunAsync(CancellationToken cancellationToken, string imageCoordFilename, SixAxisPoint followPathStartPoint, Microplate microplate, SixAxisPoint aspirationLocation, SingleCellWayPoint dispenseWaypoint, DateTime mms, int trialNumber, int numberOfTrials)
        {
            // Checked before any motion, so a token that is already cancelled stops the run
            // without moving the arm.
            if (cancellationToken.IsCancellationRequested)
            {
                var message = $"{nameof(cancellationToken)} was cancelled before the mip pipette could move.";
                Log.Info(message);
                throw new TaskCanceledException(message);
            }

            Log.Info($"Moving to the path's first point {imageCoordFilename}");
            Log.Info($"{imageCoordFilename}'s first point is {followPathStartPoint}");

            // The arm goes to the path's start point first, and only then drops to the well
            // approach at the slower approach speed set next.
            this.Robot.MoveToPointContinuousPath(followPathStartPoint, (int)RoboticArm.Pipette);
            ChangeSpeed(SingleCellToolSpeed.ApproachMediumSpeed);
            // The returned offset is added to the aspiration location's Z below, so the approach
            // point sits that far above the taught location.
            var zOffset = SetWellZOffset(microplate, 0.5f);
            // A copy is made so that raising Z does not change the caller's aspirationLocation,
            // which is used again in the log line below.
            var aspirationApproach = new SixAxisPoint(aspirationLocation);
            aspirationApproach.XYZ.Z += zOffset;

            Log.Info($"Moving {imageCoordFilename}'s dispense approach point, {aspirationLocation} up {zOffset} to ensure the pipette tip is below the well's rim." +
                     $" The aspiration approach location will be {aspirationApproach}");
            this.Robot.MoveToPoint(aspirationApproach, (int)RoboticArm.Pipette);

            // Blocks until the arm has stopped, so the dispense below never starts while the tip
            // is still moving into the well.
            this.Robot.WaitForStop();

            WrappedDispenseEventResponse dispenseResponse = null;
            try
            {
                // The waypoint's PressureMbar is the default value passed as the dispense
                // impedance, and AlternateImpedance replaces it when it has a value. For example,
                // PressureMbar 40 with AlternateImpedance 55.0 sends 55.
                var dispenseImpedance = dispenseWaypoint.PressureMbar;
                if (this.AlternateImpedance.HasValue)
                {
                    dispenseImpedance = (float)this.AlternateImpedance.Value;
                    Log.Info($"For this dispense, instead of using the waypoint's impedance of {dispenseWaypoint.PressureMbar} we will use the CsvBatch impedance of {dispenseImpedance}");
                }

                // The final argument is the literal false, and the location is fixed to Well, so
                // this call always reports a well dispense for the given trial.
                var dispenseAwaiter = this.WrappedDispenseEvent(
                    cancellationToken,
                    dispenseWaypoint,
                    dispenseWaypoint.NumberOfEvents,
                    dispenseWaypoint.MicroplateName,
                    dispenseWaypoint.WasteStationName,
                    dispenseWaypoint.WashStationName,
                    dispenseWaypoint.Duration,
                    dispenseWaypoint.SingleCellApproachDistance,
                    dispenseImpedance,
                    mms,
                    AspirateOrDispenseLocation.Well,
                    trialNumber,
                    numberOfTrials,
                    imageCoordFilename,
                    false
                    );
                dispenseResponse = await dispenseAwaiter;
            }
            catch (ArgumentException a)
            {
                // Logs the argument error with its inner exception and stack trace, then rethrows
                // it unchanged to the caller.
                var msg = $"Current dispense file mip properties cannot be found, please check the details of CsvDispenseFile.\r\nMessage: {a.Message}),\r\nInner Exception: {a.InnerException}\r\nStack Trace: {a.StackTrace}";
                Log.Error(msg);
                throw;
            }
            catch (AggregateException e)
            {
                // The lambda returns false for each inner exception, so Handle logs and records
                // every one and then throws a new AggregateException holding them. The method
                // therefore leaves here and never reaches the impedance analysis.
                e.Flatten().Handle((inner) =>
                {
                    var msg1 = $"There was an exception waiting for the dispense, the exception was {inner.Message}, inner exception: {inner.InnerException}";
                    Log.Error(msg1);
                    EventLog.AddEvent(msg1);
                    return false;
                });
            }
            catch (Exception e)
            {
                // Any other failure is logged with its inner exception and rethrown, so the code
                // below runs only after a dispense response has been awaited.
                var msg = $"There was an exception dispensing {e.Message}, InnerException: {e.InnerException}";
                Log.Error(msg);
                throw;
            }

            // ToList takes a snapshot of LatestCellDispenses once; its count and joined values
            // feed the failure message's summary of every recorded impedance.
            var countedDispenseEvents = dispenseResponse.DispenseEventResponse.LatestCellDispenses.ToList();
            var totalImpedanceCount = countedDispenseEvents.Count();
            var countedDispenseEventsAsString = String.Join(",", countedDispenseEvents.Select(de => de.Event.ImpedanceValue).ToArray());

            // Impedance values of 260 or more count as successful; the next query takes those
            // below 260. For example, readings 300, 120 and 275 give two successful events
            // ("300,275") and one unsuccessful one ("120").
            var successfulDispenseEvents = dispenseResponse.DispenseEventResponse.LatestCellDispenses.Where(de => de.Event.ImpedanceValue >= 260).ToList();
            var successfulImpedanceCount = successfulDispenseEvents.Count();
            var successfulDispenseEventsAsString = String.Join(",", successfulDispenseEvents.Select(de => de.Event.ImpedanceValue).ToArray());

            var unsuccessfulDispenseEvents = dispenseResponse.DispenseEventResponse.LatestCellDispenses.Where(de => de.Event.ImpedanceValue < 260).ToList();
            var unsuccessfulImpedanceCount = unsuccessfulDispenseEvents.Count();
            var unsuccessfulDispenseEventsAsString = String.Join(",", unsuccessfulDispenseEvents.Select(de => de.Event.ImpedanceValue).ToArray());

            // Joins every impedance in reported order, whatever its value.
            var allImpedancesAsString = String.Join(",", dispenseResponse.DispenseEventResponse.LatestCellDispenses.Select(de => de.Event.ImpedanceValue).ToArray());

            SingleCellDispenseState wasDispenseSuccessful;
            // The decision to pass or fail comes only from the response's DispenseIsGood flag. The
            // 260 split above changes the wording of the log message, not the result.
            if (dispenseResponse.DispenseEventResponse.DispenseIsGood)
            {
                // Called only on the good path, with the raised approach point used to enter the
                // well.
                SetWellZOffset(cancellationToken, microplate, aspirationApproach);

                var successMsg = $"Was able to dispense on CSV Kidney Image object {imageCoordFilename}";
                // A good result with no reading at or above 260 is still marked Good, but it is
                // logged as an error and the message records the mismatch.
                if (successfulImpedanceCount == 0)
                {
                    Components.Orchestration.Log.Error("Dispense was unsuccessful but event was deemed successful");
                    successMsg += ".  Dispense was unsuccessful but event was deemed successful. (This is an error condition)";
                }
                else if (successfulImpedanceCount == 1)
                {
                    successMsg += $", it found {"dispense impedance"} of {successfulDispenseEvents[0].Event.ImpedanceValue}";
                }
                else
                {
                    successMsg += $", it found {successfulDispenseEvents.Count()} {"dispense impedances"} of {successfulDispenseEventsAsString}";
                }

                // Readings below the threshold are appended even on a good dispense, so the log
                // shows every value that was seen.
                if (unsuccessfulDispenseEvents.Any())
                {
                    successMsg += $", found {unsuccessfulDispenseEvents.Count()} unsuccessful impedances {unsuccessfulDispenseEventsAsString}";
                }
                Log.Info(successMsg);
                EventLog.AddEvent(new BabEvent(successMsg, BabEvent.SeverityLevel.Normal, DateTime.Now));
                wasDispenseSuccessful = SingleCellDispenseState.Good;
            }
            else
            {
                var failedMsg = $"Was unable to dispense on Kidney data file {imageCoordFilename}";
                // The failure reason is picked in a fixed order: timeout first, then a count
                // mismatch, then an impedance mismatch, and otherwise a bare period.
                if (dispenseResponse.DispenseEventResponse.DispenseFailureIsTimeout)
                {
                    failedMsg += " because the dispense timed out.";
                }
                else if (dispenseResponse.DispenseEventResponse.DispensesMatchedExpectedNumber == false)
                {
                    // Picks the singular word when exactly one event was requested.
                    var waypointNumberString = dispenseWaypoint.NumberOfEvents == 1 ? "time" : "times";
                    // Compares the total number of recorded readings, of any value, with the
                    // requested count to choose the "fewer" wording over the "more" wording.
                    if (totalImpedanceCount < dispenseWaypoint.NumberOfEvents)
                    {
                        failedMsg += $" because we requested {dispenseWaypoint.NumberOfEvents} dispenses but only experienced {waypointNumberString}.";
                    }
                    else
                    {
                        failedMsg += $" because we requested {dispenseWaypoint.NumberOfEvents} dispenses but experienced {waypointNumberString} which would not fit into the waste station.";
                    }
                }
                else if (dispenseResponse.DispenseEventResponse.DispensesMatchedExpectedImpedance == false)
                {
                    failedMsg += ", because our dispense's impedance did not match.";
                    // This branch splits the impedance mismatch by how many readings fell on each
                    // side of 260. Zero successful with some unsuccessful means nothing reached
                    // the threshold, and the reverse means everything did.
                    if (successfulImpedanceCount == 0 && unsuccessfulImpedanceCount > 0)
                    {
                        failedMsg += " The dispense did not exceed our required threshold.";
                    }
                    else if (successfulImpedanceCount > 0 && unsuccessfulImpedanceCount == 0)
                    {
                        failedMsg += " The dispense exceeded our required threshold but did not confirm with other parts of the dispense.";
                    }
                    else if (successfulImpedanceCount == 0 && unsuccessfulImpedanceCount == 0)
                    {
                        failedMsg += " No dispense impedances that met the requirement have been recorded.";
                    }
                    else
                    {
                        failedMsg += " A dispense exceeded our required threshold and was recorded by our verification and processing.";
                    }
                }
                else
                {
                    failedMsg += ".";
                }

                // Appends the raw readings whichever failure reason was chosen above: none, the
                // single value, or the count with the comma-joined list.
                if (totalImpedanceCount == 0)
                {
                    failedMsg += " There were no dispense impedances recorded.";
                }
                else if (totalImpedanceCount == 1)
                {
                    failedMsg += $" There was only 1 dispense impedance recorded {countedDispenseEvents[0].Event.ImpedanceValue}.";
                }
                else
                {
                    failedMsg += $" We recoreded these impedances {totalImpedanceCount}, with these impedance values {countedDispenseEventsAsString}";
                }

                Log.Info(failedMsg);
                EventLog.AddEvent(new BabEvent(failedMsg, BabEvent.SeverityLevel.Anomaly, DateTime.Now));

                // The anomaly event is recorded before the state is set, and both paths then go
                // through the same save and retract steps.
                wasDispenseSuccessful = SingleCellDispenseState.Bad;
            }
            // The outcome is saved before the arm leaves the well, with the response's Guid
            // linking this record to the dispense event.
            this.SaveDispenseToFile(dispenseWaypoint.NumberOfEvents,
                dispenseWaypoint.MicroplateName,
                dispenseWaypoint.WasteStationName,
                dispenseWaypoint.WashStationName,
                AspirateOrDispenseLocation.Well,
                wasDispenseSuccessful,
                dispenseResponse.Guid,
                trialNumber,
                numberOfTrials);
            // Retraction runs at the fast speed, unlike the medium speed used on the way in.
            ChangeSpeed(SingleCellToolSpeed.RetractFastSpeed);

            Log.Info($"Futuremaster: Moving to the path's first point {imageCoordFilename}, first point is {followPathStartPoint} ");
            this.Robot.MoveToPointContinuousPath(followPathStartPoint, (int)RoboticArm.Pipette);

            // Cancellation is checked only after the arm is back at the start point, so a cancel
            // during the dispense still lets the save and retract finish.
            if (cancellationToken.IsCancellationRequested)
            {
                var message = $"{nameof(cancellationToken)} was cancelled after the mip returned to the microplate.";
                Log.Info(message);
                throw new TaskCanceledException(message);
            }
            return (true, wasDispenseSuccessful == SingleCellDispenseState.Good);
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Raises the pipette and either just records a valid dispense or clears a rejected one
        /// through the waste station. The caller's dispense response and trial numbers drive the
        /// messages, and the impedance range only sets the count used in the failure text. Null
        /// trialNumber or numberOfTrials selects the message form with no plate position, and on
        /// the failure path each null is saved as -1.
        /// </summary>
        private async Task DispenseIntoWasteStation(int minimumImpedance, int maximumImpedance, string wasteStationName, WrappedDispenseEventResponse dispenseResponse, int? trialNumber
            , int? numberOfTrials, int numberOfEvents, string microplateName, SingleCellToolSpeed singleCellToolSpeed, CancellationToken cancellationToken, string washStationName)
        {
            // Station locations are looked up before either branch, so an unknown waste station
            // name throws even when the dispense succeeded. The out values give the station's
            // approach location and the destination above the nozzle.
            if (!GoToWasteStationSprayNozzle(wasteStationName, out var dispenseStationLocation, out _, out var destination))
            {
                var lookupMessage = $"Could not find the locations of the waste station {wasteStationName}.";
                Log.Error(lookupMessage);
                throw new Exception(lookupMessage);
            }

            // On success the tip is only raised to the station's approach height and is not moved
            // to the waste station.
            if (dispenseResponse.DispenseSuccess)
            {
                string message;
                // The plate position is added to the message only when both trial values are
                // present.
                if (!trialNumber.HasValue || !numberOfTrials.HasValue)
                {
                    if (numberOfEvents == 1)
                    {
                        message = $"Valid {"dispense"} of {numberOfEvents} event.";
                    }
                    else
                    {
                        message = $"Valid {"dispense"} of {numberOfEvents} events.";
                    }
                }
                else
                {
                    // Turns the trial count into a row letter by adding it to the code of 'A', and
                    // the column is trialNumber plus one. For example, numberOfTrials 1 and
                    // trialNumber 3 give position "B4".
                    var numberOfTrialsLabel = (char)(0x41 + numberOfTrials.Value);

                    if (numberOfEvents == 1)
                    {
                        message = $"Valid {"dispense"} of {numberOfEvents} event into {microplateName}" + $" position {numberOfTrialsLabel}{trialNumber + 1}";
                    }
                    else
                    {
                        message = $"Valid {"dispense"} of {numberOfEvents} events into {microplateName}" + $" position {numberOfTrialsLabel}{trialNumber + 1}";
                    }
                }

                Log.Info(message);
                EventLog.AddEvent(new BabEvent(message, BabEvent.SeverityLevel.Normal, DateTime.Now));
                SetSuckAndBlow();
                // The current pipette position is copied so that only Z needs to change to make
                // the retract target.
                var dispenseApproachPoint = new SixAxisPoint(this.Robot.GetFullPositionAsSixAxisPoint((int)RoboticArm.Pipette));
                // The arm moves only when the tip is below the station's approach height; a tip
                // already at or above that height is left where it is.
                if (dispenseApproachPoint.XYZ.Z < dispenseStationLocation.XYZ.Z)
                {
                    var desiredPoint = new SixAxisPoint(dispenseApproachPoint);
                    desiredPoint.XYZ.Z = dispenseStationLocation.XYZ.Z;
                    var success = Robot.MoveToPointContinuousPath(desiredPoint, (int)RoboticArm.Pipette);
                    if (!success)
                    {
                        var message2 = $"There was a problem retracting Z while setting the dispense approach for an unsuccessful dispense.  Dispense station image file name is {wasteStationName}";
                        Log.Error(message2);
                        throw new Exception(message2);
                    }
                }
            }
            else
            {
                // This wasn't a dispense which should be flagged as an anomaly.
                var dispenseCount1 = 0;
                // The count stays 0 when the response has no list of readings.
                if (dispenseResponse?.DispenseEventResponse?.LatestCellDispenses != null)
                {
                    // Counts readings inside the inclusive range from minimumImpedance to
                    // maximumImpedance. For example, with a range of 200 to 400, readings 150, 250
                    // and 400 give a count of 2.
                    dispenseCount1 = dispenseResponse.DispenseEventResponse.LatestCellDispenses.Count(de => de.Event.ImpedanceValue >= minimumImpedance && de.Event.ImpedanceValue <= maximumImpedance);
                }

                string failureMessage;

                // A count of exactly 1 takes the singular wording; 0 and counts above 1 take the
                // plural.
                if (dispenseCount1 == 1)
                {
                    failureMessage = $"{"Dispense"} {dispenseCount1} did not detect a dispense that could be used in the dispense {wasteStationName}";
                }
                else
                {
                    failureMessage = $"{"Dispenses"} {dispenseCount1} did not detect a dispense that could be used in the dispense {wasteStationName}";
                }

                // The count mismatch is checked before the impedance mismatch, so when both flags
                // are false only the count reason is given.
                if (!dispenseResponse.DispenseEventResponse.DispensesMatchedExpectedNumber)
                {
                    if (dispenseCount1 < numberOfEvents)
                    {
                        failureMessage += $" because we requested {numberOfEvents} time(s) but only experienced {"time(s)"}.";
                    }
                    else
                    {
                        failureMessage += $" because we requested {numberOfEvents} time(s) but experienced {"time(s)"} which would not fit into the waste station.";
                    }
                }
                else if (!dispenseResponse.DispenseEventResponse.DispensesMatchedExpectedImpedance)
                {
                    failureMessage += $" because our dispense's impedance did not match.";
                }
                else
                {
                    failureMessage += " due to an unknown reason.";
                }

                Log.Info(failureMessage);
                // This anomaly event is recorded with a null timestamp, unlike the events in
                // RunAsync.
                EventLog.AddEvent(new BabEvent(failureMessage, BabEvent.SeverityLevel.Anomaly, null));

                // Move up to the retraction height before dispensing into the waste station.
                ChangeSpeed(singleCellToolSpeed);
                // The same rule as the success path applies: raise Z to the station's height only
                // when the tip is below it, so the next move runs level and not through the plate.
                var retractHeight = new SixAxisPoint(Robot.GetFullPositionAsSixAxisPoint((int)RoboticArm.Pipette));
                if (retractHeight.XYZ.Z < dispenseStationLocation.XYZ.Z)
                {
                    retractHeight.XYZ.Z = dispenseStationLocation.XYZ.Z;
                    if (!Robot.MoveToPointContinuousPath(retractHeight, (int)RoboticArm.Pipette))
                    {
                        var message2 = $"Failed to move to the retractHeight {retractHeight.XYZ.X} {retractHeight.XYZ.Y} {retractHeight.XYZ.Z}.";
                        Log.Error(message2);
                        throw new Exception(message2);
                    }
                }

                // Move back to the dispense approach height so we can drop the tip at the device outlet.
                if (!Robot.MoveToPointContinuousPath(dispenseStationLocation, (int)RoboticArm.Pipette))
                {
                    var message2 = $"There was a problem retracting Z while setting the dispense approach for an unsuccessful dispense.  Dispense station image file name is {wasteStationName}";
                    Log.Error(message2);
                    throw new Exception(message2);
                }
                // Align over the device outlet.
                ChangeSpeed(SingleCellToolSpeed.WasteNozzleApproachSpeed);
                // The waste station X offset is added to the destination from the lookup, so the
                // tip stops beside the station's nozzle position and not over it.
                var wellApproachX = GetWasteStationXOffset();
                destination.XYZ.X += wellApproachX;
                if (!Robot.MoveToPointContinuousPath(destination, (int)RoboticArm.Pipette))
                {
                    var message2 = $"There was a problem moving to to a location over the waste station while dispensing an unsuccessful trial.  Dispense station image file name is {wasteStationName}, location {destination}";
                    Log.Error(message2);
                    throw new Exception(message2);
                }

                // The timed pressure dispense is skipped when the calibrated duration is zero or
                // less, and the tip only waits over the outlet.
                if (ReadOnlyCalibration.SingleCell.TipExtensionWorkflowDispenseIntoWasteStationNumberOfSeconds > 0d)
                {
                    var pressureDispenseSucceeded = await DispenseForDurationAsync(cancellationToken,
                        ReadOnlyCalibration.SingleCell.TipExtensionWorkflowDispenseIntoWasteStationNumberOfSeconds,
                        ReadOnlyCalibration.SingleCell.TipExtensionWorkflowDispenseIntoWasteStationPressureInMillibar,
                        microplateName,
                        Guid.NewGuid(),
                        AspirateOrDispenseLocation.WasteStation);
                    if (!pressureDispenseSucceeded)
                    {
                        var message2 = "Failed to dispense into the waste station"
                            + $" for {ReadOnlyCalibration.SingleCell.TipExtensionWorkflowDispenseIntoWasteStationNumberOfSeconds} seconds"
                            + $" at {ReadOnlyCalibration.SingleCell.TipExtensionWorkflowDispenseIntoWasteStationPressureInMillibar} mbar.";
                        Log.Error(message2);
                        throw new Exception(message2);
                    }
                }

                // Blocks the thread for one second before the Z offset step runs, whether or not
                // the pressure dispense ran.
                Thread.Sleep(1000);
                // This is the overload that takes the waste destination, not a microplate.
                SetWellZOffset(cancellationToken, destination);


                // The rejected dispense is saved against the waste station with state Bad. Null
                // trial values are stored as -1.
                SaveDispenseToFile(numberOfEvents,
                    microplateName,
                    wasteStationName,
                    washStationName,
                    AspirateOrDispenseLocation.WasteStation,
                    SingleCellDispenseState.Bad,
                    dispenseResponse.Guid,
                    trialNumber.GetValueOrDefault(-1),
                    numberOfTrials.GetValueOrDefault(-1));


                // Lift the pipette above the device outlet and move back down to the dispense approach height.
                ChangeSpeed(SingleCellToolSpeed.WasteNozzleRetractSpeedToMip);
                // Returns to the station's approach location at the retract speed, ending at the
                // same height the sequence started from.
                if (!Robot.MoveToPointContinuousPath(dispenseStationLocation, (int)RoboticArm.Pipette))
                {
                    var message2 = $"There was a problem retracting Z while setting the dispense approach for an unsuccessful dispense.  Dispense station image name is {wasteStationName}";
                    Log.Error(message2);
                    throw new Exception(message2);
                }
                // Sent as a plain text event, with no severity given here.
                var message = $"Dispensed useless material {wasteStationName} into waste well.";
                Log.Info(message);
                EventLog.AddEvent($"{message}");

            }
        }

        /// <summary>
        /// Runs a dispense calibration and returns the provider's result unchanged, but only after
        /// the pipette arm has reported that it stopped.
        /// </summary>
        private async Task<(bool, DispenseCalibrateResponse)> TryDispenseCalibrateAsync(float
            impedance, float? dispenseVolumeUl, int dispenseLocationNumber, CancellationToken cancellationToken)
        {
            // The provider call is awaited in full before the stop check, so the arm wait covers
            // any motion that the calibration started.
            var responseTuple = await _singleCellProvider.TryDispenseCalibrateAsync(impedance, dispenseVolumeUl, dispenseLocationNumber, cancellationToken);
            // When the wait fails, a cancelled token becomes a TaskCanceledException. Any other
            // failure becomes a general exception, so a false stop is never returned to the
            // caller.
            if (!await this.WaitForPipetteArmToStopAsync(cancellationToken))
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    var message = $"{nameof(cancellationToken)} was cancelled after the mip returned to the microplate.";
                    Log.Info(message);
                    throw new TaskCanceledException(message);
                }

                var message2 = "There was an error waiting for the pipette arm to stop after dispensing";
                Log.Error(message2);
                throw new Exception(message2);
            }

            return responseTuple;
        }

        #endregion
    }
}
