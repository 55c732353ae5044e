/*
 * Writes the primary and secondary air line pressures from the given settings into the writable
 * calibration. It does so only when at least one present setting differs from the current
 * read-only calibration value. The calibration is taken with GetWritableLock, changed, committed
 * and then released in a finally block. A save failure sends an anomaly event and is rethrown, so
 * the outer handler marks the step Faulted and raises the base exception hook.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Pressure;

namespace BioAssemblyBot.Core.Orchestration.Calibration
{
    [DataContract]
    [KnownType(typeof(SetAirPressureOrchestration))]
    public sealed class SetAirPressureOrchestration : Components.Orchestration
    {
        private readonly log4net.ILog _log;
        private readonly List<AirLineSetting> _airLineSettings;
        private readonly IEventSender _eventSender;

        public SetAirPressureOrchestration(IEventSender eventSender, List<AirLineSetting> airLineSettings)
            : base(nameof(SetAirPressureOrchestration))
        {
            _log = log4net.LogManager.GetLogger(typeof(SetAirPressureOrchestration));
            _eventSender = eventSender;
            _airLineSettings = airLineSettings;
        }

        public override void Execute()
        {
            Status = Components.OrchestratalStatus.Executing;
            try
            {
                // FirstOrDefault takes the first entry of each line type, so later duplicates are
                // ignored. A null list makes it throw, and the outer catch turns that into
                // Faulted.
                var primarySetting = _airLineSettings.FirstOrDefault(x => x.AirLineType == AirLineType.Primary);
                var secondaryPSetting = _airLineSettings.FirstOrDefault(x => x.AirLineType == AirLineType.Secondary);

                // With neither line present there is nothing to write, and that counts as success.
                if (primarySetting == null && secondaryPSetting == null)
                {
                    Status = Components.OrchestratalStatus.Finished;
                    return;
                }

                // only set the calibration values when there is a change
                if (primarySetting != null && primarySetting.Pressure != ReadOnlyCalibration.AirPressureMeasurement.PrimaryPressure ||
                    secondaryPSetting != null && secondaryPSetting.Pressure != ReadOnlyCalibration.AirPressureMeasurement.SecondaryPressure)
                {
                    // Because && binds tighter than ||, the write happens when either present
                    // setting differs. For example, a primary of 30 against a stored 25, with the
                    // secondary unchanged, still writes both present values.
                    try
                    {
                        var calibration = CalibrationValues.GetWritableLock();

                        if (primarySetting != null)
                        {
                            calibration.AirPressureMeasurement.PrimaryPressure = primarySetting.Pressure;
                        }

                        if (secondaryPSetting != null)
                        {
                            calibration.AirPressureMeasurement.SecondaryPressure = secondaryPSetting.Pressure;
                        }

                        CalibrationValues.CommitWritableLock(calibration);
                    }
                    catch (Exception ex)
                    {
                        _eventSender.SendEvent("Failed to save Air Pressure Calibration", BabEvent.SeverityLevel.Anomaly);
                        _log.Error($"Error saving system airline values. Err: {ex.Message} Data: {ex.Data}");
                        throw;
                    }
                    finally
                    {
                        // Runs whether the commit succeeded or any step inside the try threw,
                        // including GetWritableLock itself.
                        CalibrationValues.ReleaseWritableLock();
                    }
                }
            }
            catch (Exception e)
            {
                Status = Components.OrchestratalStatus.Faulted;
                FireOnExceptionThrown(new Components.OrchestrationException(this, $"Failed to set the air pressure: {e.Message}"));
                return;
            }

            Status = Components.OrchestratalStatus.Finished;
        }
    }
}
