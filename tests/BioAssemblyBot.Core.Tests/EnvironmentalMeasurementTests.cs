/*
 * Starts an ExplorIrNetwork against an ExplorIrStandIn that serves board address 3. It checks the
 * readings and log files the network produces, and that a disabled network produces none. Each
 * test logs into its own temporary folder, which Dispose removes.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using BioAssemblyBot.Core.Calibration.EnvironmentalMeasurement;
using BioAssemblyBot.Core.EnvironmentalMeasurement;
using BioAssemblyBot.Core.EnvironmentalMeasurement.Devices;
using ServiceStandIns;
using Xunit;

namespace BioAssemblyBot.Core.Tests
{
    /// <summary>CO2, temperature, humidity and pressure read from the ExplorIR sensor stand-in over TCP.</summary>
    public sealed class EnvironmentalMeasurementTests : IDisposable
    {
        /// <summary>
        /// Only address 3 is served. The port is read back through Port.
        /// </summary>
        private readonly ExplorIrStandIn _sensors = new ExplorIrStandIn(0, new[] { 3 });
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "envlog-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            _sensors.Dispose();
            // Waits briefly after the server closes before the log folder is deleted.
            Thread.Sleep(100);
            if (Directory.Exists(_folder))
                Directory.Delete(_folder, true);
        }

        [Fact]
        public void NetworkReadsEveryChannelOfEachEnabledBoardAndLogsIt()
        {
            _sensors.Set(3, b => { b.Co2Ppm = 812; b.Temperature = 37.2; b.Humidity = 92.5; b.Pressure = 1003.4; });
            var board = new ExplorIrCalibration { IsEnabled = true, Address = 3 };
            var calibration = new ExplorIrNetworkCalibration
            {
                IsEnabled = true, Host = "127.0.0.1", Port = _sensors.Port, MeasurementIntervalSeconds = 0.05,
                ExplorIrList = { board, new ExplorIrCalibration { IsEnabled = false, Address = 9 } },
            };
            // With a 0.05 s interval, several rounds of readings fit well inside the 10 s wait
            // below.
            var network = ExplorIrNetwork.Start(calibration, new EnvironmentalMeasurementLogger(_folder));

            var deadline = DateTime.UtcNow.AddSeconds(10);
            // Polls every 20 ms until seven results exist or 10 s pass. The count assertion that
            // follows reports a timeout.
            while (network.Measurements.Results.Count < 7 && DateTime.UtcNow < deadline)
                Thread.Sleep(20);

            var results = network.Measurements.Results;
            Assert.Equal(7, results.Count);
            // Each value is matched by the sensor id the board calibration assigns, with precision
            // in decimal places: 0 for CO2, 1 for the rest.
            Assert.Equal(812, results.Single(r => r.SensorId == board.CarbonDioxideSensorId).Value, 0);
            Assert.Equal(37.2, results.Single(r => r.SensorId == board.TemperatureSensorId).Value, 1);
            Assert.Equal(92.5, results.Single(r => r.SensorId == board.RelativeHumiditySensorId).Value, 1);
            Assert.Equal(1003.4, results.Single(r => r.SensorId == board.BarometricPressureSensorId).Value, 1);
            Assert.Equal(EnvironmentalMeasurementUnit.PartsPerMillion, results.Single(r => r.SensorId == board.CarbonDioxideSensorId).Unit);
            // The logger writes at least one file whose name ends in "for RH.txt" into the test
            // folder.
            Assert.Contains(Directory.GetFiles(_folder), f => f.EndsWith("for RH.txt"));
        }

        [Fact]
        public void DisabledNetworkReportsNothing()
        {
            var network = ExplorIrNetwork.Start(new ExplorIrNetworkCalibration { IsEnabled = false }, new EnvironmentalMeasurementLogger(_folder));
            // Checked right after Start: a disabled network has no results at all.
            Assert.Empty(network.Measurements.Results);
        }
    }
}
