/*
 * Exercises AirKnifeProvider against a local AirKnifeStandIn service. Each test first rewrites the
 * calibration file with an air knife address, or with none, and then builds a provider. The
 * missing-calibration test shows that construction depends on that calibration. The tests cover
 * start and stop, a refused second start, simulated hardware that bypasses the service, failure
 * once the service is gone, and refusal to build without an air knife section.
 */
using System;
using System.IO;
using BioAssemblyBot.Core.AirKnife;
using BioAssemblyBot.Core.Calibration;
using ServiceStandIns;
using Xunit;

namespace BioAssemblyBot.Core.Tests
{
    /// <summary>Air knife start/stop through the calibrated air knife service (stand-in).</summary>
    [Collection("Calibration file")]
    public sealed class AirKnifeTests : IDisposable
    {
        private static readonly string BinFolder = Path.GetDirectoryName(typeof(CalibrationValues).Assembly.Location);
        /// <summary>
        /// Built with 0; the tests reach the service only through its Port property.
        /// </summary>
        private readonly AirKnifeStandIn _service = new AirKnifeStandIn(0);

        public void Dispose() => _service.Dispose();

        private static void Calibrate(string address)
        {
            // Each test resets the shared calibration file from the default copy, so it never
            // inherits another test's edits. The Collection attribute keeps tests that share this
            // file from running in parallel.
            File.WriteAllText(Path.Combine(BinFolder, "calibration_.xml"), File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "calibration_Default.xml")));
            var writable = CalibrationValues.GetWritableLock();
            try
            {
                // A null address clears the air knife section, which is the case the provider must
                // refuse.
                writable.AirKnife = address == null ? null : new AirKnifeCalibration { ServiceAddress = address };
                CalibrationValues.CommitWritableLock(writable);
            }
            finally { CalibrationValues.ReleaseWritableLock(); }
        }

        [Fact]
        public void StartsAndStopsTheCalibratedAirKnife()
        {
            Calibrate("127.0.0.1:" + _service.Port);
            var airKnife = new AirKnifeProvider();
            Assert.True(airKnife.StartAirKnife());
            Assert.True(_service.Running);
            // A second start while the knife is already running returns false.
            Assert.False(airKnife.StartAirKnife());
            Assert.True(airKnife.StopAirKnife());
            Assert.False(_service.Running);

            // In simulated mode the start reports success, but the service stays stopped.
            airKnife.SetHardwareSimulated(true);
            Assert.True(airKnife.StartAirKnife());
            Assert.False(_service.Running);
        }

        [Fact]
        public void UnreachableAirKnifeServiceReportsFailure()
        {
            Calibrate("127.0.0.1:" + _service.Port);
            var airKnife = new AirKnifeProvider();
            // Once the service is disposed, both start and stop return false rather than throwing.
            _service.Dispose();
            Assert.False(airKnife.StartAirKnife());
            Assert.False(airKnife.StopAirKnife());
        }

        [Fact]
        public void MissingAirKnifeCalibrationIsRefused()
        {
            Calibrate(null);
            Assert.Throws<InvalidProgramException>(() => new AirKnifeProvider());
        }
    }
}
