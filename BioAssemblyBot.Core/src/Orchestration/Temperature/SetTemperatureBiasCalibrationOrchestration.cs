/*
 * Computes a temperature offset for the tool in a tool holder from two earlier average-temperature
 * steps in the same sequence and stores it in the calibration values. The constructor keeps the
 * event sender and holder and registers a non-null requirement for the holder. Execute walks back
 * through prior GetTemperatureToolHolderAverageOrchestration steps and subtracts their readings.
 * It then maps the tool type to a measurement hardware key, finds the matching entry and commits
 * the new offset under the writable calibration lock. Any failure leaves the step Faulted and
 * raises an orchestration exception; failures after the lock request also send an anomaly event.
 */
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Temperature;

using log4net;

using System;
using System.Collections.Generic;
using System.Reflection;

namespace BioAssemblyBot.Core.Orchestration.Temperature
{
    /// <summary>
    /// Stores the difference between two earlier average readings as the tool's on-arm temperature
    /// offset in the calibration values.
    /// </summary>
    public sealed class SetTemperatureBiasCalibrationOrchestration : Components.Orchestration
    {
        private readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Holder whose current tool picks the calibration entry; it may be null here, which the
        /// requirement below reports.
        /// </summary>
        private readonly TemperatureToolHolder temperatureToolHolder;
        private readonly IEventSender eventSender;

        public SetTemperatureBiasCalibrationOrchestration(
            IEventSender eventSender,
            TemperatureToolHolder temperatureToolHolder
        ) : base(
            "Get Temperature Average Orchestration",
            10
        )
        {
            this.eventSender = eventSender;
            this.temperatureToolHolder = temperatureToolHolder;

            // The requirement pairs IsNotNull with its failure message; Execute calls CurrentTool
            // on the holder without checking for null again.
            List<OrchestrationValidation> requirements = new List<OrchestrationValidation>()
            {
                new OrchestrationValidation(IsNotNull, "Cannot get temperature with a null temperature tool holder")
            };

            Requirements = requirements.AsReadOnly();
        }

        public override void Execute()
        {
            // Status becomes Finished only at the end of Execute; every failure path sets Faulted
            // and returns first.
            Status = OrchestratalStatus.Executing;

            try
            {
                // Takes the nearest earlier average step, and then the one before it, which is
                // treated as the on-arm reading. Their order in the sequence therefore matters.
                GetTemperatureToolHolderAverageOrchestration previousOrchestration = GetPreviousOrchestration<GetTemperatureToolHolderAverageOrchestration>();
                // Exceptions thrown before the inner try reach only the outer catch, so they fault
                // the step without sending an anomaly event.
                if (previousOrchestration == null)
                    throw new Exception("Cannot get temperature bias with previous get temperature orchestration");

                if (!previousOrchestration.AverageTemperature.HasValue)
                    throw new Exception("Cannot get temperature bias with previous get Average temperature that is null");

                // The search starts from the previous step rather than from this one, so it finds
                // the step before it.
                GetTemperatureToolHolderAverageOrchestration onRobotArmPreviousOrchestration = previousOrchestration.GetPreviousOrchestration<GetTemperatureToolHolderAverageOrchestration>();
                if (onRobotArmPreviousOrchestration == null)
                    throw new Exception("Cannot get temperature bias calibration (on robot arm) with previous get temperature orchestration");

                if (!onRobotArmPreviousOrchestration.AverageTemperature.HasValue)
                    throw new Exception("Cannot get temperature bias calibration (on robot arm) with previous get Average temperature that is null");

                // A null tool is not checked here; the first use of tool.ToolType inside the inner
                // try then throws and is reported like any other failure.
                Physical.Tool tool = temperatureToolHolder.CurrentTool();
                // The value is the on-arm reading minus the later reading; for example, 37.5 minus
                // 36.0 gives an offset of 1.5.
                float? biasTemp = onRobotArmPreviousOrchestration.AverageTemperature - previousOrchestration.AverageTemperature;
                // Both locals are assigned inside the inner try; the default case of the switch
                // throws, so tempHardware has a value wherever it is read.
                global::BioAssemblyBot.Core.Calibration.Temperature.TemperatureMeasurementHardware tempHardware;
                global::BioAssemblyBot.Core.Calibration.CalibrationValues writableValues;

                try
                {
                    try
                    {
                        // Every path after this point reaches ReleaseWritableLock in the finally
                        // block; a commit only happens when all checks pass.
                        writableValues = global::BioAssemblyBot.Core.Calibration.CalibrationValues.GetWritableLock();

                        // Find the correct temperature hardware to update
                        switch (tool.ToolType)
                        {
                            // Each supported tool type maps to its own hardware key; the V2 and
                            // ring-light variants have separate entries.
                            case Physical.ToolType.Cooling:
                                tempHardware = global::BioAssemblyBot.Core.Calibration.Temperature.TemperatureMeasurementHardware.CoolingTool;
                                break;
                            case Physical.ToolType.CoolingV2:
                                tempHardware = global::BioAssemblyBot.Core.Calibration.Temperature.TemperatureMeasurementHardware.CoolingV2Tool;
                                break;
                            case Physical.ToolType.Heating:
                                tempHardware = global::BioAssemblyBot.Core.Calibration.Temperature.TemperatureMeasurementHardware.HeatingTool;
                                break;
                            case Physical.ToolType.HeatingV2:
                                tempHardware = global::BioAssemblyBot.Core.Calibration.Temperature.TemperatureMeasurementHardware.HeatingV2Tool;
                                break;
                            case Physical.ToolType.HeatingRingLight365:
                                tempHardware = global::BioAssemblyBot.Core.Calibration.Temperature.TemperatureMeasurementHardware.HeatingRingLight365Tool;
                                break;
                            case Physical.ToolType.HeatingRingLight405:
                                tempHardware = global::BioAssemblyBot.Core.Calibration.Temperature.TemperatureMeasurementHardware.HeatingRingLight405Tool;
                                break;
                            case Physical.ToolType.HeatingCooling:
                                tempHardware = global::BioAssemblyBot.Core.Calibration.Temperature.TemperatureMeasurementHardware.HeatingCoolingTool;
                                break;
                            case Physical.ToolType.Voltron:
                                tempHardware = global::BioAssemblyBot.Core.Calibration.Temperature.TemperatureMeasurementHardware.VoltronTool;
                                break;
                            // Any tool type without a case above is reported as unsupported and no
                            // offset is written.
                            default:
                                throw new NotSupportedException($"Cannot set the temperature bias with an unsupported tool type {tool.ToolType}");
                        }

                        // A per-tool entry keyed by the tool's identifier takes precedence;
                        // otherwise the shared entry for that hardware type is used.
                        ITemperatureMeasurement tempInstance = writableValues.TemperatureHardware.GetForUniqueTool(tool.Identifier, tempHardware);
                        // A null result from the per-tool lookup falls back to the shared entry
                        // for the hardware type.
                        if (tempInstance == null)
                            tempInstance = writableValues.TemperatureHardware.Get(tempHardware);

                        if (tempInstance == null)
                        {
                            // The identifier only changes the error text; both branches abort
                            // before any value is written.
                            if (tool.Identifier != Guid.Empty)
                                throw new KeyNotFoundException($"Cannot find temperature hardware instance with type {tempHardware} and identifier {tool.Identifier}");
                            else
                                throw new KeyNotFoundException($"Cannot find temperature hardware instance with type {tempHardware}");
                        }

                        // Missing offsets are created inside the writable copy, so they are
                        // persisted only by the commit below.
                        if (tempInstance.Offsets == null)
                            tempInstance.Offsets = new global::BioAssemblyBot.Core.Calibration.Temperature.TemperatureOffsets();

                        global::BioAssemblyBot.Core.Calibration.Temperature.TemperatureOffsets temperatureOffsets = tempInstance.Offsets;
                        if (!biasTemp.HasValue)
                            throw new Exception($"Cannot set temperature bias for tool type {tool.ToolType} with a starting temperature of {onRobotArmPreviousOrchestration.AverageTemperature} and ending temperature {previousOrchestration.AverageTemperature}");

                        // Only the on-arm offset is replaced; any other values already in this
                        // offsets object are left unchanged.
                        temperatureOffsets.OffsetOnRobotArmCelsius = biasTemp.Value;
                        // The commit is the only step that persists the change; every earlier
                        // throw skips it, so the stored calibration keeps its previous values.
                        global::BioAssemblyBot.Core.Calibration.CalibrationValues.CommitWritableLock(writableValues);
                    }
                    catch (Exception e)
                    {
                        // The event text is fixed, so the exception message only appears in the
                        // log line below.
                        eventSender.SendEvent($"SetTemperatureBiasCalibrationOrchestration - Exception", BabEvent.SeverityLevel.Anomaly);
                        log.Error($"SetTemperatureBiasCalibrationOrchestration Exception {e.Message}\r\n{e.Data}");
                        // The exception is rethrown after the event is sent, so the outer catch
                        // still marks this step Faulted.
                        throw;
                    }
                }
                finally
                {
                    // The release runs after success and after failure, and it also runs if the
                    // lock request itself throws.
                    global::BioAssemblyBot.Core.Calibration.CalibrationValues.ReleaseWritableLock();
                }
            }
            catch (Exception e)
            {
                Status = OrchestratalStatus.Faulted;
                // The full exception text is logged here as well, so an inner failure is logged
                // twice.
                log.Warn($"{e}");
                FireOnExceptionThrown(new OrchestrationException(this, e.Message));
                // Returning here skips the Finished assignment, so the status stays Faulted.
                return;
            }

            Status = OrchestratalStatus.Finished;
        }
        /// <summary>
        /// Validation callback for the requirement: it passes only when a holder was given to the
        /// constructor.
        /// </summary>
        private bool IsNotNull()
        {
            return temperatureToolHolder != null;
        }
    }
}
