/*
 * Generates random readings for the seven sensors of every enabled device entry, with no
 * connection to any hardware. Measurements draws fresh values on each call, and a repeating timer
 * created in the constructor logs one such draw per interval to the measurement logger. Reboot
 * empties both the returned readings and the logged ones for three minutes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using BioAssemblyBot.Core.Calibration.EnvironmentalMeasurement;
using ElapsedEventArgs = System.Timers.ElapsedEventArgs;

namespace BioAssemblyBot.Core.EnvironmentalMeasurement.Devices
{
    public sealed class FakeExplorIrNetwork : IExplorIrNetwork
    {
        private readonly IReadOnlyList<ExplorIrCalibration> _calibrations;
        private readonly EnvironmentalMeasurementLogger _measurementLogger;

        /// <summary>
        /// While true, Measurements returns an empty container, so Timer_Elapsed logs nothing.
        /// </summary>
        private bool _isRebooting;
        /// <summary>
        /// The fixed seed 12345 yields the same sequence of values on every run.
        /// </summary>
        private Random _random = new Random(12345);

        public FakeExplorIrNetwork(ExplorIrNetworkCalibration calibration, EnvironmentalMeasurementLogger measurementLogger)
        {
            if (calibration == null)
            {
                throw new ArgumentNullException(nameof(calibration));
            }
            _measurementLogger = measurementLogger ?? throw new ArgumentNullException(nameof(measurementLogger));

            // _calibrations is never null, even when the network is disabled, so Measurements then
            // returns an empty container.
            List<ExplorIrCalibration> calibrations = new();
            if (calibration.IsEnabled && calibration.ExplorIrList != null)
            {
                calibrations.AddRange(calibration.ExplorIrList.Where(ii => ii.IsEnabled));
            }
            _calibrations = calibrations;

            // Disabled or empty configurations start no timer and skip the interval check.
            if(!calibration.IsEnabled || _calibrations.Count <=0)
            {
                return;
            }

            if (calibration.MeasurementIntervalSeconds <= 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(calibration.MeasurementIntervalSeconds),
                    $"{nameof(calibration.MeasurementIntervalSeconds)} is set to {calibration.MeasurementIntervalSeconds}, but it should be strictly positive.");
            }

            // AutoReset repeats the event every interval, so 30 seconds becomes 30000
            // milliseconds. The Elapsed handler runs on a thread-pool thread.
            Timer timer = new()
            {
                AutoReset = true,
                Interval = TimeSpan.FromSeconds(calibration.MeasurementIntervalSeconds).TotalMilliseconds
            };
            timer.Elapsed += Timer_Elapsed;
            timer.Start();
        }
        /// <summary>
        /// Every get draws new values, so separate reads, and the values the timer logs, are
        /// independent draws rather than one stored result.
        /// </summary>
        public EnvironmentalMeasurements Measurements
        {
            get
            {
                EnvironmentalMeasurements measurements = new();

                if (_isRebooting)
                {
                    return measurements; // empty results...
                }

                foreach (ExplorIrCalibration calibration in _calibrations)
                {
                    // Random.Next excludes its upper bound, so CO2 ranges over 430 to 479 ppm.
                    measurements.Results.Add(new EnvironmentalMeasurementResult()
                    {
                        SensorId = calibration.CarbonDioxideSensorId,
                        Label = calibration.CarbonDioxideSensorLabel,
                        Type = EnvironmentalMeasurementType.CarbonDioxideConcentration,
                        Unit = EnvironmentalMeasurementUnit.PartsPerMillion,
                        WhenMeasured = DateTime.UtcNow,
                        Value = _random.Next(430, 480)
                    });
                    // 201 to 204 tenths gives 20.1 to 20.4 °C.
                    measurements.Results.Add(new EnvironmentalMeasurementResult()
                    {
                        SensorId = calibration.TemperatureSensorId,
                        Label = calibration.TemperatureSensorLabel,
                        Type = EnvironmentalMeasurementType.Temperature,
                        Unit = EnvironmentalMeasurementUnit.DegreesCelsius,
                        WhenMeasured = DateTime.UtcNow,
                        Value = _random.Next(201, 205) / 10.0
                    });
                    // 445 to 450 tenths gives 44.5 to 45.0 %.
                    measurements.Results.Add(new EnvironmentalMeasurementResult()
                    {
                        SensorId = calibration.RelativeHumiditySensorId,
                        Label = calibration.RelativeHumiditySensorLabel,
                        Type = EnvironmentalMeasurementType.RelativeHumidity,
                        Unit = EnvironmentalMeasurementUnit.Percentage,
                        WhenMeasured = DateTime.UtcNow,
                        Value = _random.Next(445, 451) / 10.0
                    });
                    // Pressure is a whole number from 1076 to 1103 mbar.
                    measurements.Results.Add(new EnvironmentalMeasurementResult()
                    {
                        SensorId = calibration.BarometricPressureSensorId,
                        Label = calibration.BarometricPressureSensorLabel,
                        Type = EnvironmentalMeasurementType.BarometricPressure,
                        Unit = EnvironmentalMeasurementUnit.Millibars,
                        WhenMeasured = DateTime.UtcNow,
                        Value = _random.Next(1076, 1104)
                    });
                    // The auxiliary sensors use the same ranges as the main ones.
                    measurements.Results.Add(new EnvironmentalMeasurementResult()
                    {
                        SensorId = calibration.AuxiliaryTemperatureSensorId,
                        Label = calibration.AuxiliaryTemperatureSensorLabel,
                        Type = EnvironmentalMeasurementType.Temperature,
                        Unit = EnvironmentalMeasurementUnit.DegreesCelsius,
                        WhenMeasured = DateTime.UtcNow,
                        Value = _random.Next(201, 205) / 10.0
                    });
                    measurements.Results.Add(new EnvironmentalMeasurementResult()
                    {
                        SensorId = calibration.AuxiliaryRelativeHumiditySensorId,
                        Label = calibration.AuxiliaryRelativeHumiditySensorLabel,
                        Type = EnvironmentalMeasurementType.RelativeHumidity,
                        Unit = EnvironmentalMeasurementUnit.Percentage,
                        WhenMeasured = DateTime.UtcNow,
                        Value = _random.Next(445, 451) / 10.0
                    });
                    measurements.Results.Add(new EnvironmentalMeasurementResult()
                    {
                        SensorId = calibration.AuxiliaryBarometricPressureSensorId,
                        Label = calibration.AuxiliaryBarometricPressureSensorLabel,
                        Type = EnvironmentalMeasurementType.BarometricPressure,
                        Unit = EnvironmentalMeasurementUnit.Millibars,
                        WhenMeasured = DateTime.UtcNow,
                        Value = _random.Next(1076, 1104)
                    });
                }
                return measurements;
            }
        }
        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Reads Measurements, so each tick logs a fresh draw for every sensor, or nothing
            // during a reboot.
            foreach (EnvironmentalMeasurementResult result in this.Measurements.Results)
            {
                _measurementLogger.LogMeasurementResult(result);
            }
        }
        /// <summary>
        /// Each call starts its own three-minute delay, and the first to finish clears the flag:
        /// calls at 0 and 2 minutes end the reboot at 3 minutes, not 5.
        /// </summary>
        public void Reboot()
        {
            _isRebooting = true;
            Task.Run(async () =>
            {
                // Take a 3 minute nap...
                await Task.Delay(TimeSpan.FromMinutes(3));

                // ...and wake up as a different ExplorIR network!
                _isRebooting = false;
            });
        }
    }
}
