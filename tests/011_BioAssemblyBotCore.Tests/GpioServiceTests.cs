using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using BioAssemblyBot.Core.Gpio;
using GpioServer;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BioAssemblyBot.Core.Tests
{
    /// <summary>
    /// The remote GPIO service job against the GPIO service stand-in on 127.0.0.1. One class, so the
    /// tests run one after another (GpioService keeps one static client).
    /// </summary>
    public sealed class GpioServiceTests : IDisposable
    {
        private readonly GpioServiceStandIn _server = new GpioServiceStandIn { SystemId = "GPIO-7" };
        private readonly string _address;

        public GpioServiceTests()
        {
            _server.AddDevice("IO-A", 8, 8, 4, 4);
            _server.AddDevice("IO-B", 4, 4, 2, 2);
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _server.Start(port);
            _address = "127.0.0.1:" + port;
        }

        public void Dispose() => _server.Dispose();

        [Fact]
        public void ConnectWhoAmIReadAllSetAndReadBack()
        {
            var service = new GpioService(_address);
            Assert.Equal("GPIO-7", service.Id);
            var device = service.GpioDevices.Single(d => d.DeviceId == "IO-B");
            Assert.Equal(new[] { 4, 4, 2, 2 }, new[] { device.NumberDigitalInputs, device.NumberDigitalOutputs, device.NumberAnalogInputs, device.NumberAnalogOutputs });
            Assert.Equal(12, device.SignalConfigurations.Count);

            var whoAmI = service.WhoAmI(true).Result;
            Assert.True(whoAmI.CommandSuccess, whoAmI.HumanReadableResponse);
            Assert.Equal(2, service.GpioDevices.Count);

            _server.SetDigitalInput("IO-A", 2, true);
            _server.SetAnalogInput("IO-A", 1, 3.25);
            Assert.True(service.SetDigitalOutput("IO-A", 5, true).Result.CommandSuccess);
            Assert.True(service.SetAnalogOutputFloat("IO-A", 3, 1.5f).Result.CommandSuccess);
            Assert.True(_server.DigitalOutput("IO-A", 5));

            var all = service.All("IO-A").Result;
            Assert.True(all.CommandSuccess, all.HumanReadableResponse);
            JObject data = all.GraphQlResponse.Data;
            Assert.Equal(1, (int)data["digitalInputs"]["3"]);
            Assert.Equal(0, (int)data["digitalInputs"]["2"]);
            Assert.Equal(1, (int)data["digitalOutputs"]["6"]);
            Assert.Equal(3.25, (double)data["analogInputs"]["2"]);
            Assert.Equal(1.5, (double)data["analogOutputs"]["4"]);
        }

        [Fact]
        public void UnknownDeviceOrChannelIsAFailedResult()
        {
            var service = new GpioService(_address);

            var read = service.DigitalInputs("IO-Z").Result;
            Assert.False(read.CommandSuccess);
            Assert.Contains("IO-Z", read.HumanReadableResponse);
            Assert.Null(read.GraphQlResponse.Data);

            var set = service.SetDigitalOutput("IO-Z", 1, true).Result;
            Assert.False(set.CommandSuccess);
            Assert.Contains("IO-Z", set.HumanReadableResponse);

            Assert.False(service.SetDigitalOutput("IO-B", 9, true).Result.CommandSuccess);
            Assert.False(service.SetDigitalOutput("IO-B", null, true).Result.CommandSuccess);
        }
    }
}
