using BAB_Service_Lib.Print;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.LightController;
using BioAssemblyBot.Core.Provider;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Physical.Dispenser;
using BioAssemblyBot.Core.Temperature;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BioAssemblyBot.Core.Action
{
    public static class ActionUtility {
        static readonly ILog _log = LogManager.GetLogger(typeof(ActionUtility));

        /// <summary>
        /// Depending on the value of the PrinterPrintState, pause or get back into a printing state.
        /// Also, wait the specified amount of minutes (based on the PrintPauseMinutesBeforeEnd calibration value) before indicating the print is complete.
        /// This method should be called between layers to allow finishing of a print.
        /// </summary>
        /// <param name="calibration">Calibration values</param>
        /// <param name="robot">robot to use Printer_Print_State for</param>
        /// <param name="physicalProvider">Physical provider</param>
        /// <param name="log">Log4net log to use</param>
        /// <param name="doNotHandleEStop">If true, will not pause on emergency stop for print</param>
        /// <param name="customPauseMessage">A custom message to append when paused or emergency stopped</param>
        /// <returns>True when printing may continue. False once the print is finishing.</returns>
        public static bool QueryRobotPrintState(CalibrationValues calibration, IRobotProvider robot, IPhysicalProvider physicalProvider, ILog log, bool doNotHandleEStop = false, string customPauseMessage = null) {
            //Step 1 - Calculate a time in which to end this method
            //Get time in which we should exit this when quitting
            int minutes = calibration.Default.PrintPauseMinutesBeforeEnd;
            // A zero calibration value would make the finish check pass at once and end the print
            // on the first pause, so it is raised to one minute.
            if (minutes == 0) { minutes = 1; } //If unable to get time from calibration values set time to one minute.
            DateTime start = DateTime.Now;
            DateTime until = start.AddMinutes(minutes);
            // Restored before returning so the per-layer description survives the pause and
            // countdown messages written below.
            string previousStepDescription = robot.StepDescription;

            // A stop seen while printing is turned into Estop here so the handling below treats it
            // the same as one set elsewhere.
            if (robot.PrintState == PrintStates.Printing) {
                if (robot.IsEmergencyStopped || robot.IsSafetyOn) {
                    if (robot.IsEmergencyStopped) {
                        robot.StepDescription = "Quavidex was was emergency stopped";
                    }
                    else if (robot.IsSafetyOn) {
                        robot.StepDescription = "Quavidex was was safety stopped";
                    }
                    robot.PrintState = PrintStates.Estop;
                }
            }

            //Step 2 - E-Stop handling (print paused but user clicked Don't Move)
            bool allowPauseDueToEStop = false;
            if (!doNotHandleEStop) {
                // Estop is only converted to Paused when the robot reports its status as OK;
                // otherwise it stays Estop and the wait loop below runs in that state.
                if (robot.PrintState == PrintStates.Estop && robot.StatusOk) {
                    if (robot.IsEmergencyStopped || robot.IsSafetyOn) {
                        // Recorded so the robot is prepared to move again on exit, even though the
                        // utilities shutdown below does not set that flag itself.
                        allowPauseDueToEStop = true;
                    }
                    robot.PrintState = PrintStates.Paused;
                }
            }

            //Step 3 - Switch WaitingToPause to Paused
            bool switchedToPausedFromWaitingToPause = false;
            // WaitingToPause is promoted here so a requested pause takes effect only at this
            // point, between layers.
            if (robot.PrintState == PrintStates.WaitingToPause) {
                robot.PrintState = PrintStates.Paused;
            }

            //Step 4 - Automated shut down of utilities
            if (robot.PrintState == PrintStates.Paused) {
                // Each shutdown is caught separately so a dispenser failure still lets the lights
                // be turned off.
                try {
                    physicalProvider.Dispenser.StopAllAsync().Wait();
                }
                catch (Exception ex) {
                    log.Error("Exception while stopping all dispensers", ex);
                }

                try {
                    foreach (ILightController lightController in physicalProvider.LightControllers) {
                        lightController?.LightsOff();
                    }
                }
                catch (Exception ex) {
                    log.Error("Exception while turning lights off", ex);
                }

                // Set for any paused entry, not only from WaitingToPause, so every pause triggers
                // PrepareToMove on exit.
                switchedToPausedFromWaitingToPause = true;
            }

            bool allowPauseToResume = false;
            if (robot.PrintState == PrintStates.Paused || robot.PrintState == PrintStates.Estop) {
                // Blocks the calling thread, polling every 100 ms, until the user resumes or the
                // pause time runs out.
                while (robot.PrintState != PrintStates.Finishing) {
                    //Step 5 - Remember an E-Stop so that a resume returns to the paused state first
                    if (robot.PrintState == PrintStates.Estop) { allowPauseToResume = true; }

                    //Step 6 - Check time to see if the print is done
                    DateTime now = DateTime.Now;
                    // Finishing is measured from when this method was entered, so each pause
                    // restarts the full countdown.
                    if (now.Subtract(start).TotalMinutes >= minutes) {
                        robot.PrintState = PrintStates.Finishing;
                        robot.StepDescription = "Printer finished";
                        EventLog.AddEvent(new BabEvent("Print Complete", BabEvent.SeverityLevel.Normal));
                        log.Info("Printer calling for quavidex to finish as at least " + minutes.ToString() + " minutes has passed.");
                    }
                    else {
                        string stepDescription = string.Empty;
                        if (robot.PrintState == PrintStates.Paused) {
                            // A custom message replaces the whole prefix, and the countdown is
                            // still appended to it.
                            stepDescription = customPauseMessage ?? "Print process paused, please close the machine door." + Environment.NewLine + "Time remaining: ";
                        }
                        else if (robot.PrintState == PrintStates.Estop) {
                            stepDescription = customPauseMessage ?? "Machine door opened." + Environment.NewLine + "Time remaining: ";
                        }
                        TimeSpan timeRemaining = until.Subtract(now);
                        // Formatted as days, 24-hour hours, minutes and seconds of the span.
                        stepDescription += timeRemaining.ToString(@"d\.h\:mm\:ss");
                        robot.StepDescription = stepDescription;

                        // A resume seen after an Estop drops back to Paused once, so the user must
                        // resume a second time after clearing the stop.
                        if (robot.PrintState == PrintStates.Off || robot.PrintState == PrintStates.Printing) {
                            //If Printer_Print_State has been updated by the user exit the loop to allow printing to resume on next step
                            if (!allowPauseToResume) {
                                break;
                            }
                            robot.PrintState = PrintStates.Paused;
                            allowPauseToResume = false;
                        }
                    }
                    Thread.Sleep(100);
                }
            }

            // Only after a pause or a cleared stop is the robot prepared to move and its power
            // setting restored; a plain pass-through skips this.
            if (switchedToPausedFromWaitingToPause || allowPauseDueToEStop) {
                robot.PrepareToMove();
                robot.PowerHigh = robot.Robot.GetAllowedPowerHighSetting();
            }

            robot.StepDescription = previousStepDescription;
            // Any state other than Finishing, including Off, lets printing continue.
            return robot.PrintState != PrintStates.Finishing;
        }


        /// <summary>
        /// This is task was created to start temperature controllers regardless of tool num passed in.
        /// </summary>
        /// <param name="printToolTemperatures">Temperatures read from print meta data</param>
        [Obsolete]
        public static bool StartTemperatureControllers(float? targetStageTemperature, List<PrintToolTemperature> printToolTemperatures, TemperatureOperationMode? stageMode, IPhysicalProvider physical, IEventSender eventSender, IRobotProvider robot) {
            // All capability problems are collected first so the user sees every one in a single
            // message before anything is started.
            string errorMessage = string.Empty;

            //Start by checking that all temperature controllers support full control before starting
            if (targetStageTemperature.HasValue && stageMode.HasValue) {
                if (!(physical.PrimaryStage is TemperatureStage)) {
                    // Only checks the stage type; the temperature itself is validated when the
                    // stage is started below.
                    errorMessage += "Stage temperature control was configured for print, yet the stage is not able to be False." + Environment.NewLine;
                }
            }

            if (printToolTemperatures != null) {
                if (printToolTemperatures.Any(t => t.TemperatureMode == TemperatureOperationMode.Heating)) {
                    if (!physical.IsToolTemperatureModeAllowed(TemperatureOperationMode.Heating)) {
                        errorMessage += "Tool temperature control was configured for print, yet the tools are not able to be heated." + Environment.NewLine;
                    }

                    foreach (PrintToolTemperature printToolTemperature in printToolTemperatures.Where(t => t.TemperatureMode == TemperatureOperationMode.Heating)) {
                        if (!physical.IsToolTemperatureModePossible(TemperatureOperationMode.Heating, printToolTemperature.TemperatureStorageBay, true)) {
                            errorMessage += "Tool temperature control was configured for print, yet the tools are not able to be set at high enough temperatures per storage bay." + Environment.NewLine;
                        }
                    }
                }
            }

            if (printToolTemperatures != null) {
                if (printToolTemperatures.Any(t => t.TemperatureMode == TemperatureOperationMode.Cooling)) {
                    if (!physical.IsToolTemperatureModeAllowed(TemperatureOperationMode.Cooling)) {
                        errorMessage += "Tool temperature control was configured for print, yet the tools are not able to be cooled." + Environment.NewLine;
                    }

                    foreach (PrintToolTemperature printToolTemperature in printToolTemperatures.Where(t => t.TemperatureMode == TemperatureOperationMode.Cooling)) {
                        if (!physical.IsToolTemperatureModePossible(TemperatureOperationMode.Cooling, printToolTemperature.TemperatureStorageBay, true)) {
                            errorMessage += "Tool temperature control was configured for print, yet the tools are not able to be set at low enough temperatures per storage bay." + Environment.NewLine;
                        }
                    }
                }
            }

            if (errorMessage != string.Empty) {
                errorMessage = "Print errors that must be addressed to continue:" + Environment.NewLine + Environment.NewLine + errorMessage;
                // The message is passed as a format string, so any braces in it would make the
                // formatter fail.
                _log.ErrorFormat("Error encountered while printing:" + errorMessage);
                eventSender.SendEvent(errorMessage, BabEvent.SeverityLevel.Anomaly, new string[] { "OK" }, (_) => { });
                return false;
            }

            //Now start temperature control on all temperature controllers
            List<PrintToolTemperature> setTemperatures = printToolTemperatures?.Where(t => t.TemperatureMode != TemperatureOperationMode.Off).ToList() ?? new List<PrintToolTemperature>();
            // A null tool list is treated as empty, so the stage temperature is still applied.

            int settingToolTemperaturesCount = setTemperatures.Count();
            if (settingToolTemperaturesCount > 0 && targetStageTemperature != null) {
                robot.StepDescription = "Please wait while setting tool and stage temperature controllers";
            }
            else if (settingToolTemperaturesCount > 1) {
                robot.StepDescription = "Please wait while setting tool temperature controllers";
            }
            else if (settingToolTemperaturesCount == 1) {
                robot.StepDescription = "Please wait while setting tool temperature";
            }
            else if (targetStageTemperature != null) {
                robot.StepDescription = "Please wait while setting stage temperature";
            }
            try {
                if (targetStageTemperature.HasValue && stageMode.HasValue) {
                    TemperatureStage stage = physical.PrimaryStage as TemperatureStage;
                    if (stage == null) {
                        errorMessage = "Error using temperature controller for stage: Controller was not available to be set";
                        // ThrowError always throws, so this return is never reached; the outer
                        // catch returns false.
                        ThrowError(errorMessage, robot);
                        return false;
                    }
                    else {
                        TemperatureStartResult result = stage.Start(stageMode.Value, targetStageTemperature.Value, Calibration.Temperature.TemperatureOffsetType.Stage);
                        if (result != TemperatureStartResult.Success) {
                            errorMessage = Temperature.TemperatureStartResultUserErrorMessage
                                .CreateMessage(stage, result, stageMode, targetStageTemperature, stage.TemperatureMaximumAllowed, stage.TemperatureMinimumAllowed);
                            ThrowError(errorMessage,robot);
                        }
                    }
                }

                // Tools start concurrently; a failure in any of them stops all controllers and
                // surfaces as an AggregateException caught below.
                Parallel.ForEach(setTemperatures, printToolTemperature => {
                    try {
                        TemperatureStartResult result = physical.SetToolTemperature(printToolTemperature.TipIndex, printToolTemperature.TemperatureMode, printToolTemperature.TemperatureValueSet, printToolTemperature.TemperatureStorageBay, 0f, 0f, TemperatureMonitorMode.None);
                        if (result != TemperatureStartResult.Success) {
                            // Shared across parallel tasks, so with several failures the last one
                            // written wins.
                            errorMessage = Temperature.TemperatureStartResultUserErrorMessage
                                .CreateMessage(physical.Tools.ElementAt(printToolTemperature.TipIndex), result, printToolTemperature.TemperatureMode, printToolTemperature.TemperatureValueSet, printToolTemperature.TemperatureMaximum, printToolTemperature.TemperatureMinimum);
                            ThrowError(errorMessage, robot);
                        }
                    }
                    catch (Exception ex) {
                        //Make sure to dispose our temperature controllers if we are not going to try to print.
                        physical.StopAllTemperatureControllers();
                        _log.Error(ex);
                        throw;
                    }
                });
                return true;
            }
            catch (Exception ex) {
                //Make sure to dispose our temperature controllers if we are not going to try to print.
                physical.StopAllTemperatureControllers();
                _log.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Always throws after logging, recording the event and showing the message, so callers
        /// should treat it as an exit point.
        /// </summary>
        private static void ThrowError(string errorMessage, IRobotProvider robotProvider) {
            _log.Error(errorMessage);
            EventLog.AddEvent(new BabEvent(errorMessage, BabEvent.SeverityLevel.Normal));
            robotProvider.StepDescription = errorMessage;
            throw new Exception(errorMessage);
        }
    }
}
