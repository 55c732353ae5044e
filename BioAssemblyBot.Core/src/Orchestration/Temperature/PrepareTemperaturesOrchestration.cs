/*
 * Brings the tool holders and an optional chamber up to target temperatures while the print is
 * held paused, then decides whether printing may go on. Execute sets the print state to
 * Calibration, starts the controllers through ActionUtility and hands control to
 * WaitForTemperatures. That method polls about once a second until the temperatures settle through
 * a material lag countdown, an error appears, or a time limit runs out. Meanwhile
 * OnStorageBayToolChanged watches tool swaps and clears the shared continuePrinting flag when a
 * tool type does not match its bay type, which ends the wait with failure. Execute unsubscribes
 * that handler on every exit.
 */
using BAB_Service_Lib.Print;

using BioAssemblyBot.Core.Action;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Provider;
using BioAssemblyBot.Core.Temperature;

using log4net;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace BioAssemblyBot.Core.Orchestration.Temperature
{
    public sealed class PrepareTemperaturesOrchestration : Components.Orchestration
    {
        private readonly ILog log;
        private readonly IRobotProvider robotProvider;
        private readonly IPhysicalProvider physicalProvider;
        private readonly IEventSender eventSender;

        /// <summary>
        /// Null means no chamber target: the chamber then counts as in range and is left out of the
        /// progress text.
        /// </summary>
        private readonly float? chamberTemperature;
        private readonly TemperatureOperationMode? operationMode;
        /// <summary>
        /// May be null, in which case tool temperatures count as in range, the tool-change handler
        /// does nothing and no lag delay is applied.
        /// </summary>
        private readonly List<PrintToolTemperature> temperatureTools;
        /// <summary>
        /// Assigned in WaitForTemperatures only when a chamber target exists; the progress text
        /// builder reads it too.
        /// </summary>
        private TemperatureStage chamberTemperatureControl;

        /// <summary>
        /// Overall limit in minutes for the wait loop, measured from when waiting starts; copied
        /// from the same calibration value that Execute passes to WaitForTemperatures.
        /// </summary>
        private readonly float delayStopPrintMinutesBeforeStart;
        /// <summary>
        /// Shared between the event handler and the wait loop; once cleared it is never set back,
        /// so it both ends the loop and makes WaitForTemperatures return false.
        /// </summary>
        private bool continuePrinting;

        public PrepareTemperaturesOrchestration(
            BioAssemblyBot.Core.Provider.IRobotProvider robotProvider,
            BioAssemblyBot.Core.Physical.IPhysicalProvider physicalProvider,
            IEventSender eventSender,
            float? chamberTemperature,
            TemperatureOperationMode? operationMode,
            List<PrintToolTemperature> temperatureTools
        )
            : base("Prepare Temperatures Orchestration", 10, decisions: new OrchestrationDecision[] { operationMode == TemperatureOperationMode.OffBeforeStart ? new TurnTemperatureControllersOffDecision(physicalProvider) : null })
        {
            this.log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
            this.robotProvider = robotProvider;
            this.physicalProvider = physicalProvider;
            this.eventSender = eventSender;

            this.chamberTemperature = chamberTemperature;
            this.operationMode = operationMode;
            this.temperatureTools = temperatureTools;

            delayStopPrintMinutesBeforeStart = physicalProvider.CalibrationValues.Default.PrintPauseMinutesBeforeEnd;
            continuePrinting = true;

            // The subscription keeps this object reachable from the provider, so the finalizer
            // cannot release it; Execute, which runs once, unsubscribes when it ends.
            physicalProvider.StorageBayToolChanged += OnStorageBayToolChanged;
        }

        ~PrepareTemperaturesOrchestration()
        {
            physicalProvider.StorageBayToolChanged -= OnStorageBayToolChanged;
        }

        private void OnStorageBayToolChanged(object sender, StorageBayToolIdentifiedEventArgs e)
        {
            // Swaps are ignored unless tools are configured and the printer is currently in the
            // Printing state.
            if (temperatureTools == null || robotProvider.PrintState != PrintStates.Printing)
                return;

            if (e.ToolIdentifier == null)
                return;

            ToolType toolType = e.ToolIdentifier.Type;
            // Events from bays that are not TemperatureStorageBay instances are ignored.
            if (!(e.StorageBay is TemperatureStorageBay storageBay))
                return;

            // Verify that the current tool is the required tool
            switch (toolType)
            {
                // Heating-family tools, HeatingCooling included, pass this check; any other tool
                // in a Heating bay stops printing.
                case ToolType.Heating:
                case ToolType.HeatingV2:
                case ToolType.HeatingRingLight365:
                case ToolType.HeatingRingLight405:
                case ToolType.HeatingCooling:
                    break;
                default:
                    if (storageBay.Type == StorageBayType.Heating && temperatureTools != null)
                    {
                        // Clearing this flag makes the wait loop exit on its next pass and
                        // WaitForTemperatures return false.
                        continuePrinting = false;

                        string message = $"{toolType.ToString()} tool placed on the gantry. Updating step by step description.";
                        log.Info(message);
                        robotProvider.StepDescription = message;
                        EventLog.AddEvent(new BabEvent(message));

                        // Returning after the first mismatch keeps each swap to a single message.
                        return;
                    }
                    break;
            }

            switch (toolType)
            {
                // Cooling tools and HeatingCooling pass; anything else in a Cooling bay stops
                // printing. For example, a Heating tool in a Cooling bay passes the first switch
                // and is caught here.
                case ToolType.Cooling:
                case ToolType.CoolingV2:
                case ToolType.HeatingCooling:
                    break;
                default:
                    if (storageBay.Type == StorageBayType.Cooling && temperatureTools != null)
                    {
                        continuePrinting = false;

                        string message = $"{toolType.ToString()} tool placed on the gantry. Updating step by step description.";
                        log.Info(message);
                        robotProvider.StepDescription = message;
                        EventLog.AddEvent(new BabEvent(message));

                        return;
                    }
                    break;
            }

            switch (toolType)
            {
                case ToolType.Heating:
                case ToolType.HeatingV2:
                case ToolType.HeatingRingLight365:
                case ToolType.HeatingRingLight405:
                case ToolType.HeatingCooling:
                case ToolType.Voltron:
                case ToolType.Cooling:
                case ToolType.CoolingV2:
                    break;
                default:

                    // Universal and Voltron bays accept every heating, cooling or Voltron tool;
                    // any other tool type there stops printing.
                    if (storageBay.Type == StorageBayType.Universal || storageBay.Type == StorageBayType.Voltron)
                    {
                        if (temperatureTools != null)
                        {
                            continuePrinting = false;

                            // The bay number is held zero-based, so bay 0 is reported as bay 1.
                            string message = $"{Enum.GetName(typeof(StorageBayType), storageBay.Type).ToLower()} bay {storageBay.Number + 1} has a {toolType.ToString()} tool placed on the gantry. Updating step by step description.";
                            log.Info(message);
                            robotProvider.StepDescription = message;
                            EventLog.AddEvent(new BabEvent(message));

                            return;
                        }
                    }
                    break;
            }
        }

        public override void Execute()
        {
            Status = OrchestratalStatus.Executing;
            try
            {
                // Calibration is the state WaitForTemperatures must find again at the end for the
                // wait to count as a success.
                robotProvider.PrintState = PrintStates.Calibration;

                try
                {
                    // A false result becomes an exception, so the catch below shuts the
                    // controllers down and sets the Error print state.
                    if (!ActionUtility.StartTemperatureControllers(chamberTemperature, temperatureTools, operationMode, physicalProvider, eventSender, robotProvider))
                        throw new Exception("Failed to start temperature controllers. Aborting execution of temperature preparation orchestration.");

                    if (WaitForTemperatures(physicalProvider.CalibrationValues.Default.PrintPauseMinutesBeforeEnd))
                    {
                        Status = OrchestratalStatus.Finished;
                        // Ready is set only after every wait condition has succeeded.
                        robotProvider.PrintState = PrintStates.Ready;
                    }
                    else
                    {
                        // WaitForTemperatures already turns the controllers off in its finally
                        // block; this repeats it on the failure path.
                        physicalProvider.StopAllTemperatureControllers();
                        Status = OrchestratalStatus.Faulted;
                    }
                }
                catch (Exception e)
                {
                    log.Error($"Temperature Wait Recipe: Exception Thrown - {e.Message}\r\nSource - {e.Source}\r\n\r\nStack Trace - {e.StackTrace}\r\n\r\n Inner Exception {e.InnerException}");
                    physicalProvider.StopAllTemperatureControllers();
                    Status = OrchestratalStatus.Faulted;
                    robotProvider.PrintState = PrintStates.Error;
                }
            }
            catch (Exception e)
            {
                // Reached only for exceptions outside the inner try, such as one from the first
                // PrintState assignment or one thrown inside the inner catch.
                Status = OrchestratalStatus.Faulted;
                log.Warn($"Exception Thrown - { e.Message}\r\nSource - {e.Source}\r\n\r\nStack Trace - {e.StackTrace}\r\n\r\n Inner Exception { e.InnerException}");
                FireOnExceptionThrown(new OrchestrationException(this, e.Message));
            }
            finally
            {
                // Runs on success, failure and exception alike.
                physicalProvider.StorageBayToolChanged -= OnStorageBayToolChanged;
            }
        }

        /// <summary>
        /// Returns true only when the loop ended with the print state back at Calibration and none
        /// of the timeout, un-pause window, error or tool-mismatch conditions fired.
        /// </summary>
        private bool WaitForTemperatures(int delayStopPrintMinutesBeforeStart)
        {
            bool windDownPrepare = false; // hit time to start print but temp is off
            bool temperaturesHit = false;
            bool expiredTime = false;
            bool stopped = false;
            bool errorDetected = false;

            // A zero setting would make the un-pause window close at once, so it is raised to one
            // minute; the parameter is used only for that window.
            if (delayStopPrintMinutesBeforeStart == 0)
                delayStopPrintMinutesBeforeStart = 1;

            // If the primary stage is not a TemperatureStage, the cast yields null and the chamber
            // range check in the loop throws, which ends the wait through the catch.
            if (chamberTemperature.HasValue)
                chamberTemperatureControl = physicalProvider.PrimaryStage as TemperatureStage;

            try
            {
                // If the provider reports WaitingToPause, it is promoted straight to Paused so the
                // loop can start; any other state except Paused skips the loop entirely.
                robotProvider.RequestPause();
                if (robotProvider.PrintState == PrintStates.WaitingToPause)
                    robotProvider.PrintState = PrintStates.Paused;

                // startTime anchors the overall time limit; the two end times are placeholders,
                // overwritten once temperatures are reached.
                DateTime startTime = DateTime.Now;
                DateTime endDelayTime = DateTime.Now;
                DateTime endTimeMinutes = DateTime.Now;
                string message;

                // Each pass takes about a second because of the sleep at the end; the loop leaves
                // once the state is no longer Paused, for example when the auto-continue branch
                // sets Calibration or the user un-pauses.
                while (robotProvider.PrintState == PrintStates.Paused && !stopped && !windDownPrepare && !errorDetected && continuePrinting)
                {
                    message = WaitForTemperaturesCreateProgressDescription(temperaturesHit, expiredTime);

                    // Check for if StopPrintMinutesBeforeStart has expired
                    TimeSpan timeSpan = DateTime.Now - startTime;
                    // Example: with the field at 5, the first pass after five minutes of waiting
                    // sets stopped, whatever the temperatures are.
                    if (timeSpan.TotalMinutes > this.delayStopPrintMinutesBeforeStart)
                        stopped = true;

                    // Check for errors
                    bool statusOk = robotProvider.StatusOk;
                    // A false StatusOk, or an Error, Estop or Finishing state, ends the wait as an
                    // error.
                    if (!statusOk || robotProvider.PrintState == PrintStates.Error || robotProvider.PrintState == PrintStates.Estop || robotProvider.PrintState == PrintStates.Finishing)
                    {
                        log.Info($"Error {statusOk} or other exit status {robotProvider.PrintState}");
                        EventLog.AddEvent(new BabEvent("Error detected while waiting for temperatures."));
                        errorDetected = true;
                    }

                    // Check for off temperatures
                    bool allTemperaturesWithinRange = temperatureTools == null;
                    // Every configured holder must report its own target set within range; ToList
                    // only provides the TrueForAll method.
                    if (temperatureTools != null && temperatureTools.ToList().TrueForAll(x => x.TemperatureStorageBay.TemperatureToolHolder.IsWithinTemperatureRange(x.TemperatureValueSet)))
                        allTemperaturesWithinRange = true;

                    bool chamberTemperatureWithinRange = !chamberTemperature.HasValue;
                    if (chamberTemperature.HasValue && chamberTemperatureControl.IsWithinTemperatureRange((float)chamberTemperature.Value))
                        chamberTemperatureWithinRange = true;

                    // if not needed wait
                    if (allTemperaturesWithinRange && chamberTemperatureWithinRange && !temperaturesHit)
                    {
                        // The guard on temperaturesHit makes this block run once, so temperatures
                        // drifting out of range afterwards do not restart the countdown.
                        temperaturesHit = true;

                        // The stabilization delay is the longest material thermal lag across all
                        // holders; for example, lags of 30 s and 90 s give a 90 s delay.
                        double maxLagTime = 0;
                        if (temperatureTools != null)
                        {
                            foreach (PrintToolTemperature tool in temperatureTools)
                            {
                                if (tool.TemperatureStorageBay.TemperatureToolHolder != null)
                                {
                                    timeSpan = tool.TemperatureStorageBay.TemperatureToolHolder.GetMaterialThermalLagTime();
                                    if (timeSpan.TotalSeconds > maxLagTime)
                                    {
                                        timeSpan = tool.TemperatureStorageBay.TemperatureToolHolder.GetMaterialThermalLagTime();
                                        maxLagTime = timeSpan.TotalSeconds;
                                    }
                                }
                            }
                        }

                        if (maxLagTime > 0)
                        {
                            // With a positive lag the loop first counts down to endDelayTime; with
                            // no lag the stabilization phase is skipped and the un-pause window
                            // starts now.
                            expiredTime = false;
                            endDelayTime = DateTime.Now.AddSeconds(maxLagTime);
                        }
                        else
                        {
                            expiredTime = true;
                            endTimeMinutes = DateTime.Now.AddMinutes(delayStopPrintMinutesBeforeStart);
                        }
                    }

                    if (temperaturesHit)
                    {
                        if (!expiredTime)
                        {
                            message += " Waiting on Temperatures to Stabilize.";

                            TimeSpan stabilizationTime = endDelayTime.Subtract(DateTime.Now);
                            // When the countdown reaches zero, the un-pause window of the given
                            // minutes begins.
                            if (stabilizationTime.Ticks <= 0)
                            {
                                // Done with Delay
                                expiredTime = true;
                                endTimeMinutes = DateTime.Now.AddMinutes(delayStopPrintMinutesBeforeStart);
                            }
                            else
                            {
                                // The remaining span is shown as a clock time, so 90 seconds
                                // prints 00:01:30; spans of a day or more wrap around.
                                message += $" {new DateTime(stabilizationTime.Ticks).ToString("HH:mm:ss")}";
                            }
                        }
                        else if (physicalProvider.CalibrationValues.TemperatureSettings.AutomaticallyContinueWhenTemperaturesHit)
                        {
                            // Setting Calibration ends the loop at the next condition check and
                            // lets the method report success.
                            robotProvider.PrintState = PrintStates.Calibration;
                        }
                        else
                        {
                            message += " Waiting for the printer to be un-paused.";

                            TimeSpan pauseTime = endTimeMinutes.Subtract(DateTime.Now);
                            // If the printer is not un-paused before the window closes,
                            // windDownPrepare ends the loop with failure.
                            if (pauseTime.Ticks <= 0)
                            {
                                // Done
                                windDownPrepare = true;
                            }
                            else
                            {
                                message += $" {new DateTime(pauseTime.Ticks).ToString("HH:mm:ss")}";
                            }
                        }
                    }

                    // The description is rebuilt every pass so the countdown stays current.
                    robotProvider.StepDescription = message;

                    Thread.Sleep(1000);
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged and swallowed; the return value is then decided from the
                // flags as they stood and from the current print state.
                log.ErrorFormat("Temperature Wait Preparation: Exception Thrown - {0}\r\nSource - {1}\r\n\r\nStack Trace - {2}\r\n\r\n Inner Exception {3}", e.Message, e.Source, e.StackTrace, e.InnerException);
            }
            finally
            {
                // Turn off all temperatures
                physicalProvider.StopAllTemperatureControllers();
            }

            // Only the first set flag is reported, checked in the order stopped, windDownPrepare,
            // errorDetected; a tool mismatch is logged by the event handler instead.
            if (stopped)
            {
                string message = "Printing paused and temperatures turned off. Error while waiting for temperatures.";
                log.Info(message);
                EventLog.AddEvent(new BabEvent(message));
            }
            else if (windDownPrepare)
            {
                string message = "Printing paused and temperatures turned off. Time has expired while waiting for tool stabilization.";
                log.Info(message);
                EventLog.AddEvent(new BabEvent(message));
            }
            else if (errorDetected)
            {
                string message = "Printing paused and temperatures turned off. User activated pause during temperature prep.";
                log.Info(message);
                EventLog.AddEvent(new BabEvent(message));
            }

            // If not paused, then return true (success)
            return (robotProvider.PrintState == PrintStates.Calibration && !stopped && !windDownPrepare && !errorDetected && continuePrinting);
        }

        /// <summary>
        /// The second argument receives the loop's expiredTime flag. Both flags false gives the
        /// heating text, temperaturesHit alone the stabilizing text and both true the
        /// post-stabilization text; the second flag alone leaves the header empty.
        /// </summary>
        private string WaitForTemperaturesCreateProgressDescription(bool temperaturesHit, bool windDownPrepare)
        {
            string message = string.Empty;

            if (!temperaturesHit && !windDownPrepare)
            {
                message = $"User activated print pause. Turning on temperature controllers to get temperatures to required levels.{Environment.NewLine}{Environment.NewLine}";
            }
            else if (temperaturesHit && !windDownPrepare)
            {
                message = $"Temperatures reached. Waiting for temperatures to stabilize before printing.{Environment.NewLine}{Environment.NewLine}";
            }
            else if (temperaturesHit)
            {
                message = $"User activated print pause after temperatures reached desired state.{Environment.NewLine}{Environment.NewLine}";
            }

            // Holders are listed grouped by bay type, and holders without a reading are skipped.
            foreach (PrintToolTemperature tToolholder in (temperatureTools ?? new List<PrintToolTemperature>()).OrderBy(x => x.TemperatureStorageBay.Type))
            {
                TemperatureToolHolder toolHolder = tToolholder.TemperatureStorageBay.TemperatureToolHolder;
                if (toolHolder == null || toolHolder.AverageTemperature == null)
                    continue;

                // The name is null when no tool is mounted; the formatter then counts it as zero
                // length.
                string toolName = toolHolder.CurrentTool()?.ToolType.FriendlyName();
                string toolLocation = $"{tToolholder.TemperatureStorageBay.Type} Bay {tToolholder.TemperatureStorageBay.Number + 1}";
                message += FormatTemperatureMessage(toolHolder.AverageTemperature.Value, tToolholder.TemperatureValueSet, toolName, toolLocation);
            }

            // The chamber line appears only when a target exists and the stage reports a reading.
            if (chamberTemperatureControl?.AverageTemperature != null && chamberTemperature.HasValue)
                message += FormatTemperatureMessage(chamberTemperatureControl?.AverageTemperature, Convert.ToSingle(chamberTemperature.Value), "Chamber");

            message += Environment.NewLine;
            if (!windDownPrepare)
            {
                message += $"Time is subtracted from printing when the printer is waiting on temperature stabilization time. Users are able to manually pause the printer during this period.{Environment.NewLine}";
            }
            else
            {
                message += $"Printer will resume if the time is not expired and the user activated pause has ended.{Environment.NewLine}";
            }

            return message;
        }

        /// <summary>
        /// Returns an empty string when there is no reading, so callers can append the result
        /// without checking.
        /// </summary>
        private static string FormatTemperatureMessage(float? current, float desired, string toolName, string location = "")
        {
            if (current == null)
                return string.Empty;

            // Tabs pad the label toward a common column: a 14-character name and 13-character
            // location give (64 - 27) / 12 ≈ 3.08, rounded to 3 tabs, and labels of 64 characters
            // or more get none.
            if (location != string.Empty)
            {
                // Ex: [Gantry - Heating Single] Current: 108.00°C Desired: 112.00°C
                int tabsRequired = (int)Math.Round(Math.Max(0, 64 - (toolName?.Length ?? 0) - location.Length) / 12f, 0);
                string tabs = string.Empty.PadRight(tabsRequired, '\t');

                return $"[{toolName} - {location}]{tabs} Current: {current}°C Desired: {desired}°C{Environment.NewLine}";
            }
            else
            {
                // Ex: [Chamber] Current: 26.00°C Desired: 27.00°C
                return $"[{toolName}]\t\tCurrent: {current}°C Desired: {desired}°C{Environment.NewLine}";
            }
        }
    }
}
