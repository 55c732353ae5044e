using System.Collections.Generic;
using BioAssemblyBot.Core.Calibration.Temperature;
using Xunit;

namespace BioAssemblyBot.Core.Tests
{
    public class ThermocoupleTransducerTests
    {
        // A reading between two calibration points maps to the temperature between them, for the
        // straight line (two points) and the polynomial (more points) alike.
        [Fact]
        public void ReadingMapsToTemperatureThroughTheCalibrationPoints()
        {
            var line = new ThermocoupleTransducer(TemperatureMeasurementHardware.Unknown, "line",
                new List<ThermocoupleTransducerDataPoint> { new ThermocoupleTransducerDataPoint(0, 20), new ThermocoupleTransducerDataPoint(100, 120) },
                0, 5, 1, null, null, null);
            Assert.Equal(70f, line.GetTemperature(50, TemperatureOffsetType.None, null).Value, 3);

            var curve = new ThermocoupleTransducer(TemperatureMeasurementHardware.Unknown, "curve",
                new List<ThermocoupleTransducerDataPoint> { new ThermocoupleTransducerDataPoint(0, 10), new ThermocoupleTransducerDataPoint(10, 20), new ThermocoupleTransducerDataPoint(20, 40) },
                0, 5, 1, null, null, null);
            Assert.Equal(20f, curve.GetTemperature(10, TemperatureOffsetType.None, null).Value, 3);
        }
    }
}
