using System;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Calibration.Gpio;
using BioAssemblyBot.Core.Calibration.Microcontroller;
using GpioServer;
using Xunit;

namespace BioAssemblyBot.Core.Tests
{
    /// <summary>
    /// Every test that talks to a GPIO service runs in this one collection, one at a time.
    /// </summary>
    [CollectionDefinition("GPIO service")]
    public sealed class GpioServiceCollection
    {
    }

    /// <summary>A GPIO service stand-in on 127.0.0.1 with boards IO-A (16/16/8/8) and IO-B (4/4/2/2).</summary>
    public abstract class GpioStandInTest : IDisposable
    {
        protected readonly GpioServiceStandIn Server = new GpioServiceStandIn { SystemId = "GPIO-7" };
        protected readonly string Address;

        protected GpioStandInTest()
        {
            Server.AddDevice("IO-A", 16, 16, 8, 8);
            Server.AddDevice("IO-B", 4, 4, 2, 2);
            Address = Start(Server);
        }

        /// <summary>Starts a stand-in on a free port and gives its address.</summary>
        protected static string Start(GpioServiceStandIn server)
        {
            int port = ServiceStandIns.HttpStandIn.FreePort();
            server.Start(port);
            return "127.0.0.1:" + port;
        }

        /// <summary>A calibration with no channels and this GPIO service.</summary>
        protected CalibrationValues Calibration(out GpioService service)
        {
            var calibration = new CalibrationValues { Channels = new MicrocontrollerChannelCalibration() };
            service = new GpioService { ServiceAddress = Address };
            calibration.Gpio.GpioServices.Add(service);
            return calibration;
        }

        public void Dispose() => Server.Dispose();
    }
}
