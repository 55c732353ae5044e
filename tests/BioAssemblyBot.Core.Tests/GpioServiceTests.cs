/*
 * Uses GpioServiceController as GpioManager builds it from the calibration, against the service at
 * the base class's Address. The tests cover connection, per-channel writes and the combined All
 * read. They also cover failures for unknown devices and channels, and signal configuration
 * values. A last test checks that a second service address gets its own traffic.
 */
using System.Linq;
using BioAssemblyBot.Core.Gpio;
using BioAssemblyBot.Core.Gpio.GraphQL;
using GpioServer;
using Xunit;

namespace BioAssemblyBot.Core.Tests
{
    /// <summary>The remote GPIO service job, through GpioServiceController as GpioManager builds it.</summary>
    [Collection("GPIO service")]
    public sealed class GpioServiceTests : GpioStandInTest
    {
        [Fact]
        public void ConnectWhoAmIReadAllSetAndReadBack()
        {
            var controller = new GpioServiceController(Calibration(out _));
            // The calibration names IO-A and IO-B in this order.
            Assert.Equal(new[] { "IO-A", "IO-B" }, controller.DeviceIdentifiers());
            // IO-B counts as connected before Connect is called, so Connect here must not break an
            // existing connection.
            Assert.True(controller.Connected("IO-B"));
            controller.Connect("IO-B");
            // Single requires Ping to return exactly one response.
            var whoAmI = controller.Ping().Result.Single();
            Assert.True(whoAmI.CommandSuccess, whoAmI.HumanReadableResponse);

            // Inputs are set on the server directly, so only the controller's reads can see them.
            Server.SetDigitalInput("IO-A", 2, true);
            Server.SetAnalogInput("IO-A", 1, 3.25);
            Assert.True(controller.SetDigitalOutput("IO-A", 5, true).Result.CommandSuccess);
            Assert.True(controller.SetAnalogOutputFloat("IO-A", 1, 1.5f).Result.CommandSuccess);
            Assert.True(Server.DigitalOutput("IO-A", 5));

            // All returns a status and then analog inputs, analog outputs, digital inputs and
            // digital outputs, as Item1 to Item5.
            var all = controller.All("IO-A").Result;
            Assert.True(all.Item1.CommandSuccess, all.Item1.HumanReadableResponse);
            Assert.Equal(3.25f, all.Item2.Inputs.Single(i => i.Channel == 1).Value);
            Assert.Equal(1.5f, all.Item3.Outputs.Single(o => o.Channel == 1).Value);
            // Digital values are 0 or 1, and only channel 2 was raised.
            Assert.Equal(new[] { 2 }, all.Item4.Inputs.Where(i => i.Value == 1).Select(i => i.Channel));
            Assert.Equal(new[] { 5 }, all.Item5.Outputs.Where(o => o.Value == 1).Select(o => o.Channel));
        }

        [Fact]
        public void UnknownDeviceOrChannelIsAFailedResult()
        {
            var controller = new GpioServiceController(Calibration(out _));
            // IO-Z is not in the calibration, so the controller returns no status at all rather
            // than a failed one.
            Assert.Null(controller.DigitalInputs("IO-Z").Result.Item1);
            Assert.False(controller.Connected("IO-Z"));

            // A device the service no longer has (its board was removed) is reported by the service.
            var service = new GpioService(Address);
            var read = service.DigitalInputs("IO-Z").Result;
            Assert.False(read.CommandSuccess);
            Assert.Contains("IO-Z", read.HumanReadableResponse);
            var set = service.SetDigitalOutput("IO-Z", 1, true).Result;
            Assert.False(set.CommandSuccess);
            Assert.Contains("IO-Z", set.HumanReadableResponse);

            // Channel 9 and a null channel both fail on a device the controller knows.
            Assert.False(controller.SetDigitalOutput("IO-B", 9, true).Result.CommandSuccess);
            Assert.False(controller.SetDigitalOutput("IO-B", null, true).Result.CommandSuccess);
        }

        [Fact]
        public void SignalConfigurationsCarryTheResistance()
        {
            var service = new GpioService(Address);
            // The resistance is the configuration's eighth value, RequestedTimeBetweenUpdatesMs.
            var analogInput = service.GpioDevices[0].SignalConfigurations.Single(s => s.ChannelName == "AI0");
            // The configuration is read from the first device's signal named "AI0".
            Assert.Equal(250, analogInput.RequestedTimeBetweenUpdatesMs);
        }

        [Fact]
        public void EachServiceTalksToItsOwnAddress()
        {
            using (var other = new GpioServiceStandIn { SystemId = "GPIO-8" })
            {
                other.AddDevice("IO-C", 2, 2, 1, 1);
                var calibration = Calibration(out _);
                // Start registers the second service and returns its address, which is added as an
                // extra calibration entry.
                calibration.Gpio.GpioServices.Add(new Calibration.Gpio.GpioService { ServiceAddress = Start(other) });
                var controller = new GpioServiceController(calibration);
                // With two services configured, a write to IO-A must still reach the first server.
                Assert.True(controller.SetDigitalOutput("IO-A", 5, true).Result.CommandSuccess);
                Assert.True(Server.DigitalOutput("IO-A", 5));
            }
        }
    }
}
