using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Xml.Serialization;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Calibration.LightSensor;
using BioAssemblyBot.Core.LightSensor;
using LightSensorServer;
using Xunit;

namespace BioAssemblyBot.Core.Tests
{
    /// <summary>
    /// Irradiance through LightSensorHelper → ILT → LightSensorController, with the sensor's address
    /// in the calibration, against the light-sensor service stand-in on 127.0.0.1.
    /// </summary>
    public sealed class LightSensorTests : IDisposable
    {
        private readonly LightSensorStandIn _server = new LightSensorStandIn();

        public LightSensorTests()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _server.AddSensor("ILT", 0, 5);
            _server.Start(port);

            // The controller reads the sensor's address from the read-only calibration beside the core assembly.
            CoreCalibrationFile.Ensure();
            var calibration = CalibrationValues.GetWritableLock();
            try
            {
                calibration.LightSensor.LightSensors.RemoveAll(s => s.LightSensorId == "ILT");
                calibration.LightSensor.LightSensors.Add(new LightSensorHardwareCalibration { LightSensorId = "ILT", ServiceAddress = "127.0.0.1", ServicePort = port });
                CalibrationValues.CommitWritableLock(calibration);
            }
            finally
            {
                CalibrationValues.ReleaseWritableLock();
            }
        }

        [Fact]
        public void ReadsIrradianceAndRangeThroughTheService()
        {
            var sensor = LightSensorHelper.Create("ILT");
            _server.SetIrradiance("ILT", 2.25f);

            Assert.Equal(2.25f, sensor.GetIrradiance());
            var parameters = sensor.GetParameters();
            Assert.Equal(0f, parameters.MinIrradiance);
            Assert.Equal(5f, parameters.MaxIrradiance);

            // Light past the sensor's range reads as its maximum.
            _server.SetIrradiance("ILT", 9f);
            Assert.Equal(5f, sensor.GetIrradiance());
            Assert.Equal(2, _server.ReadingCount("ILT"));
        }

        [Fact]
        public void UnreachableSensorReadsAsNoValue()
        {
            var sensor = LightSensorHelper.Create("ILT");
            _server.Dispose();

            Assert.Null(sensor.GetIrradiance());
        }

        public void Dispose() => _server.Dispose();
    }

    /// <summary>The read-only calibration is read from beside the core assembly: one with the default values is written there when missing.</summary>
    internal static class CoreCalibrationFile
    {
        public static void Ensure()
        {
            var folder = Path.GetDirectoryName(typeof(CalibrationValues).Assembly.Location);
            var path = Path.Combine(folder, "calibration_.xml");
            if (File.Exists(path) || File.Exists(Path.Combine(folder, "calibration.xml")))
                return;
            // Written aside and moved in, since other test classes may write it at the same time.
            var temporary = Path.Combine(folder, Guid.NewGuid() + ".xml");
            using (var writer = new StreamWriter(temporary))
                new XmlSerializer(typeof(CalibrationValues)).Serialize(writer, new CalibrationValues());
            try
            {
                File.Move(temporary, path);
            }
            catch (IOException)
            {
                File.Delete(temporary);
            }
        }
    }
}
