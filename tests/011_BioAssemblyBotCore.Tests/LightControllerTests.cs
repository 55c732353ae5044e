using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using BioAssemblyBot.Core.Calibration.Gpio;
using BioAssemblyBot.Core.Gpio;
using BioAssemblyBot.Core.LightController;
using BioAssemblyBot.Core.LightController.CALBETOR;
using BioAssemblyBot.Core.Physical;
using MicrocontrollerStandIn;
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
        private const int PwmChannel = 6;
        private static readonly Guid ToolId = new Guid("6b1f3a52-1c1e-4d7e-9a55-0d2c1f8e4b11");
        private readonly CalbetorDigitalLightController _light;

        public RingLightTests()
        {
            CoreCalibrationFile.Ensure();
            var folder = Path.GetDirectoryName(typeof(GpioManager).Assembly.Location);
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

            var calibration = Calibration(out var service);
            service.OutputDigitalChannels.Add(new OutputDigitalChannel { OutputDigitalEnum = OutputDigitalEnum.PwmSignal1, Channel = PwmChannel, DeviceIdentifier = "IO-A" });
            var io = new GpioManager(null, new MicrocontrollerBoard(calibration.Channels), calibration);
            _light = new CalbetorDigitalLightController(io);
        }

        /// <summary>The PWM state of the ring light's output, read from the stand-in.</summary>
        private JToken Pwm()
        {
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                var reply = client.UploadString("http://" + Address + "/graphql", JsonConvert.SerializeObject(new { query = "{gpioState(deviceId:\"IO-A\"){digitalPwms}}" }));
                return JObject.Parse(reply)["data"]["gpioState"]["digitalPwms"].Single(p => (int)p["channel"] == PwmChannel);
            }
        }

        [Fact]
        public void LightsAtTheNearestCalibratedIrradianceForTheExposureTimeThenOff()
        {
            var powered = new ManualResetEventSlim();
            _light.PowerOnComplete += (s, e) => powered.Set();
            Assert.True(_light.RequestPowerOn(true, null, ToolType.AmbientRingLight365, ToolId));
            Assert.True(powered.Wait(5000));
            Assert.True(_light.HasPowerOn());

            Assert.True(_light.SetIrradiance(new List<LightHeadUsage> { new LightHeadUsage(LightHeadArmPositionEnum.PrintALayerCureALayer, null, 200, 2.6f) }, out _));
            // Exposure time in tenths of a second.
            Assert.True(_light.LightOn(ToolType.AmbientRingLight365, ToolId, 10));
            var on = Pwm();
            Assert.True((bool)on["enabled"]);
            Assert.Equal(60, (int)on["dutyCycle"]);
            Assert.Equal(500, (int)on["frequency"]);

            var watch = Stopwatch.StartNew();
            while ((bool)Pwm()["enabled"])
            {
                Assert.True(watch.ElapsedMilliseconds < 5000, "the light stayed on past its exposure time");
                Thread.Sleep(50);
            }
            Assert.True(watch.ElapsedMilliseconds > 500);
        }

        [Fact]
        public void LightIsRefusedWithoutAnIrradianceOrForAnUncalibratedTool()
        {
            Assert.False(_light.LightOn(ToolType.AmbientRingLight365, ToolId));
            Assert.True(_light.SetIrradiance(new List<LightHeadUsage> { new LightHeadUsage(LightHeadArmPositionEnum.PrintALayerCureALayer, null, 200, 1f) }, out _));
            Assert.False(_light.LightOn(ToolType.AmbientRingLight365, Guid.NewGuid()));
            Assert.False((bool)Pwm()["enabled"]);
            Assert.False(_light.RequestPowerOn(false, null, ToolType.AmbientRingLight365, ToolId));
        }
    }
}
