using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BioAssemblyBot.Core.Calibration.Gpio;
using BioAssemblyBot.Core.Gpio;
using BioAssemblyBot.Core.LightController;
using BioAssemblyBot.Core.LightController.CALBETOR;
using BioAssemblyBot.Core.LightController.OmniCure_LX500;
using BioAssemblyBot.Core.Physical;
using MicrocontrollerStandIn;
using OmniCureStandIn;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BioAssemblyBot.Core.Tests
{
    /// <summary>
    /// The ring light (CALBETOR digital light controller): its PWM output on the GPIO service
    /// stand-in, its duty cycle from the tool's irradiance table beside the program.
    /// </summary>
    [Collection("GPIO service")]
    public sealed class RingLightTests : GpioStandInTest
    {
        /// <summary>
        /// The channel the constructor registers PwmSignal1 on, and the one Pwm() picks from the
        /// reply; the two must agree or Single throws.
        /// </summary>
        private const int PwmChannel = 6;
        /// <summary>
        /// The tool keyed in the irradiance table; the tests light with it, and a fresh Guid serves
        /// as a tool with no entry.
        /// </summary>
        private static readonly Guid ToolId = new Guid("6b1f3a52-1c1e-4d7e-9a55-0d2c1f8e4b11");
        private readonly CalbetorDigitalLightController _light;

        public RingLightTests()
        {
            // Writes a default calibration beside the core assembly if none is there, so the
            // calibration reads below find a file.
            CoreCalibrationFile.Ensure();
            // The table is written into the folder of the assembly holding GpioManager, beside the
            // program where the controller looks for it.
            var folder = Path.GetDirectoryName(typeof(GpioManager).Assembly.Location);
            // Two calibrated points for ToolId: irradiance 1 → duty cycle 20 and irradiance 3 →
            // duty cycle 60, both at frequency 500. The test asks for 2.6, which is 0.4 from 3 and
            // 1.6 from 1, so duty cycle 60 is expected.
            File.WriteAllText(Path.Combine(folder, "RingLightIrradianceValues.json"), JsonConvert.SerializeObject(new RingLightIrradianceValues
            {
                IrradianceValues = new Dictionary<Guid, RingLightIrradianceValue[]>
                {
                    [ToolId] = new[]
                    {
                        new RingLightIrradianceValue { Irradiance = 1, DutyCycle = 20, Frequency = 500 },
                        new RingLightIrradianceValue { Irradiance = 3, DutyCycle = 60, Frequency = 500 },
                    },
                },
            }));

            // The calibration and its GPIO service come from the base class; the PWM output is
            // added on device IO-A, the device that Pwm() queries.
            var calibration = Calibration(out var service);
            service.OutputDigitalChannels.Add(new OutputDigitalChannel { OutputDigitalEnum = OutputDigitalEnum.PwmSignal1, Channel = PwmChannel, DeviceIdentifier = "IO-A" });
            // No robot is given (null); the light controller drives its PWM only through this
            // GpioManager on a MicrocontrollerBoard built from the calibration's channels.
            var io = new GpioManager(null, new MicrocontrollerBoard(calibration.Channels), calibration);
            _light = new CalbetorDigitalLightController(io);
        }

        /// <summary>The PWM state of the ring light's output, read from the stand-in.</summary>
        private JToken Pwm()
        {
            // Posts a GraphQL query for IO-A's digital PWMs and keeps the single entry for
            // PwmChannel; Single throws if that channel is missing or listed twice.
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                var reply = client.UploadString("http://" + Address + "/graphql", JsonConvert.SerializeObject(new { query = "{gpioState(deviceId:\"IO-A\"){digitalPwms}}" }));
                return JObject.Parse(reply)["data"]["gpioState"]["digitalPwms"].Single(p => (int)p["channel"] == PwmChannel);
            }
        }

        /// <summary>
        /// Runs the full cycle: power on, choose an irradiance, light for a timed exposure, wait
        /// for the output to drop by itself, then power off.
        /// </summary>
        [Fact]
        public void LightsAtTheNearestCalibratedIrradianceForTheExposureTimeThenOff()
        {
            var powered = new ManualResetEventSlim();
            _light.PowerOnComplete += (s, e) => powered.Set();
            // RequestPowerOn returns at once and raises PowerOnComplete later, so the test waits
            // up to 5 s on the event before checking HasPowerOn.
            Assert.True(_light.RequestPowerOn(true, null, ToolType.AmbientRingLight365, ToolId));
            Assert.True(powered.Wait(5000));
            Assert.True(_light.HasPowerOn());

            // Asks for 2.6 at the print-and-cure position; the controller takes the nearest
            // calibrated entry, irradiance 3.
            Assert.True(_light.SetIrradiance(new List<LightHeadUsage> { new LightHeadUsage(LightHeadArmPositionEnum.PrintALayerCureALayer, null, 200, 2.6f) }, out _));
            // Exposure time in tenths of a second, timed from before the switch-on (its off timer starts inside LightOn).
            var watch = Stopwatch.StartNew();
            // An exposure of 10 tenths, one second; the PWM must come on at once with the table's
            // duty cycle 60 and frequency 500.
            Assert.True(_light.LightOn(ToolType.AmbientRingLight365, ToolId, 10));
            var on = Pwm();
            Assert.True((bool)on["enabled"]);
            Assert.Equal(60, (int)on["dutyCycle"]);
            Assert.Equal(500, (int)on["frequency"]);

            // Polls every 50 ms until the controller's own timer disables the output; the test
            // fails if that takes 5 s or more.
            while ((bool)Pwm()["enabled"])
            {
                Assert.True(watch.ElapsedMilliseconds < 5000, "the light stayed on past its exposure time");
                Thread.Sleep(50);
            }
            // Only half the 1 s exposure is required as a floor, leaving slack for timer and
            // polling jitter; an off before 500 ms means the exposure was cut short.
            Assert.True(watch.ElapsedMilliseconds > 500);

            var poweredOff = new ManualResetEventSlim();
            _light.PowerOffComplete += (s, e) => poweredOff.Set();
            // Power-off also completes through an event, after which HasPowerOn must be false.
            Assert.True(_light.RequestPowerOff(ToolType.AmbientRingLight365, ToolId));
            Assert.True(poweredOff.Wait(5000));
            Assert.False(_light.HasPowerOn());
        }

        [Fact]
        public void LightIsRefusedWithoutAnIrradianceOrForAnUncalibratedTool()
        {
            // With no SetIrradiance yet there is no irradiance to light at, so LightOn returns
            // false.
            Assert.False(_light.LightOn(ToolType.AmbientRingLight365, ToolId));
            Assert.True(_light.SetIrradiance(new List<LightHeadUsage> { new LightHeadUsage(LightHeadArmPositionEnum.PrintALayerCureALayer, null, 200, 1f) }, out _));
            // The irradiance is now set, but a new Guid has no entry in the table, so it is
            // refused and the PWM stays disabled.
            Assert.False(_light.LightOn(ToolType.AmbientRingLight365, Guid.NewGuid()));
            Assert.False((bool)Pwm()["enabled"]);
            // Power-on with its first argument false is refused as well.
            Assert.False(_light.RequestPowerOn(false, null, ToolType.AmbientRingLight365, ToolId));
        }
    }

    /// <summary>
    /// The OmniCure LX500's commands, as the controller's LX500Command classes write and parse them, against the
    /// LX500 stand-in. The stand-in serves its CR-terminated lines over TCP: Mono cannot open a pseudo-terminal
    /// as the serial port the controller itself opens.
    /// </summary>
    public sealed class OmniCureTests : IDisposable
    {
        /// <summary>
        /// One head with maximum irradiance 10, shared by the tests that use _device; the four-head
        /// test builds its own.
        /// </summary>
        private readonly Lx500StandIn _device = new Lx500StandIn(heads: 1, maximumIrradiance: 10);
        private readonly TcpClient _client = new TcpClient();

        /// <summary>
        /// Starts the device on the port it picks and connects the shared client to it over
        /// loopback.
        /// </summary>
        public OmniCureTests()
        {
            _device.Start();
            _client.Connect(IPAddress.Loopback, _device.Port);
        }

        /// <summary>Writes the command as a CR-terminated line and hands the CR-terminated reply to the command.</summary>
        private bool Send(LX500Command command, TcpClient client = null)
        {
            // Uses the given client or the shared one, so the four-head test can talk to its own
            // device.
            var stream = (client ?? _client).GetStream();
            var bytes = Encoding.ASCII.GetBytes(command.CommandString + "\r");
            stream.Write(bytes, 0, bytes.Length);
            var reply = new StringBuilder();
            int b;
            // Reads one byte at a time up to and including the first CR, or until the stream ends;
            // the CR stays in the reply text handed on.
            while ((b = stream.ReadByte()) >= 0)
            {
                reply.Append((char)b);
                if (b == '\r')
                    break;
            }
            // The command parses the reply itself, and its result is what Send returns; no sender
            // is passed.
            return command.HandleResponse(null, new LX500ReturnValueEventArgs(command, reply.ToString()));
        }

        [Fact]
        public void HeadLightsAtItsIrradianceForTheExposureTimeThenGoesOff()
        {
            // The device must record 2.5 for head 1, showing the command's text reached it as
            // intended.
            Assert.True(Send(new LX500Command_SetIrradiance(0, 0, 0, 0, 10, 10, 10, 10, 2.5f)));
            Assert.Equal(2.5f, _device.Irradiance(1));
            // Exposure time 5 for head 1, reply unchecked; the 800 ms sleep below is meant to
            // outlast it, since the test then expects the exposure to have stopped.
            Send(new LX500Command_SetExposureTime(head1ExposureTime: 5));
            Assert.True(Send(new LX500Command_SetRunExposure(true)));
            Assert.True(_device.IsOn(1));

            // GetUnitStatus fills HeadStatus from the reply; index 0 is head 1.
            var status = new LX500Command_GetUnitStatus();
            Assert.True(Send(status));
            Assert.True(status.HeadStatus[0].HeadIsOn);
            Assert.False(status.AnyHeadHasACriticalError());

            Thread.Sleep(800);
            var running = new LX500Command_GetRunExposure();
            Assert.True(Send(running));
            Assert.False(running.Head1RunExposure);
        }

        [Fact]
        public void ExposureTimesOfSeveralHeadsAllReachTheUnit()
        {
            // Its own four-head device and client, both disposed at the end of the block, leaving
            // the shared one untouched.
            using (var device = new Lx500StandIn(heads: 4, maximumIrradiance: 10))
            using (var client = new TcpClient())
            {
                device.Start();
                client.Connect(IPAddress.Loopback, device.Port);
                var exposure = new LX500Command_SetExposureTime(5, 20, 30, 40);
                Assert.True(Send(exposure, client));
                // The four head times are compared after the reply has been handled, in head order
                // 1 to 4.
                Assert.Equal(new int?[] { 5, 20, 30, 40 }, new[] { exposure.Head1ExposureTime, exposure.Head2ExposureTime, exposure.Head3ExposureTime, exposure.Head4ExposureTime });
            }
        }

        [Fact]
        public void LampFaultIsReportedAsACriticalErrorAndOverTemperatureAsANonCriticalOne()
        {
            // An open-circuit fault on head 1 counts as critical, and a run-exposure request is
            // then refused, so Send returns false.
            _device.SetHeadFault(1, Lx500StandIn.OpenCircuit);
            var status = new LX500Command_GetUnitStatus();
            Assert.True(Send(status));
            Assert.True(status.AnyHeadHasACriticalError());
            Assert.False(Send(new LX500Command_SetRunExposure(true)));

            // Replacing that fault with over-temperature moves it into the non-critical class.
            _device.SetHeadFault(1, Lx500StandIn.OverTemperature);
            var warm = new LX500Command_GetUnitStatus();
            Assert.True(Send(warm));
            Assert.False(warm.AnyHeadHasACriticalError());
            Assert.True(warm.AnyHeadHasAnNonCriticalError());
        }

        /// <summary>
        /// Closes the client before disposing the device it is connected to.
        /// </summary>
        public void Dispose()
        {
            _client.Close();
            _device.Dispose();
        }
    }
}
