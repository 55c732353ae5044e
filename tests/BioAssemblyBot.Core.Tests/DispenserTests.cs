using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Calibration.AllMotionMechanicalDispenser;
using BioAssemblyBot.Core.Calibration.Gpio;
using BioAssemblyBot.Core.Calibration.Identification;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Physical.Dispenser;
using BioAssemblyBot.Epson;
using DispenserStandIns;
using EpsonController;
using MicrocontrollerStandIn;
using Xunit;

namespace BioAssemblyBot.Core.Tests.Tools
{
    public class DispenserTests
    {
        private static readonly IPEndPoint AnyLocalPort = new IPEndPoint(IPAddress.Loopback, 0);

        /// <summary>
        /// Dispenser index 0 switches channel 5 and index 1 channel 6, as the Outputs checks show;
        /// a new array per call keeps tests from sharing one.
        /// </summary>
        private static OutputDigitalChannel[] DispenseChannels() => new[]
        {
            new OutputDigitalChannel { Channel = 5, Type = OutputDigitalChannel.CommandType.Dispense },
            new OutputDigitalChannel { Channel = 6, Type = OutputDigitalChannel.CommandType.Dispense },
        };

        /// <summary>
        /// Both boolean arguments are false here; the flipped-output test passes the second as
        /// true.
        /// </summary>
        private static FestoRegulatorController Festo(FestoStandIn festo, ToolRig rig) =>
            new FestoRegulatorController(new IPEndPoint(IPAddress.Loopback, festo.Port), 0, 50, rig.Provider.Object, DispenseChannels(), false, false, null);

        [Fact]
        public async Task ThePressureRegulatorReachesTheSetPressureAndTheDispenseOutputSwitches()
        {
            using (var festo = new FestoStandIn(AnyLocalPort))
            {
                var rig = new ToolRig(ToolType.Ambient);
                var dispenser = Festo(festo, rig);
                // The thread is started with the rig's physical model before the first command.
                dispenser.StartCommunicationThread(rig.Physical.Object);

                Assert.True(await dispenser.SetPressureAsync(12.5, 0));
                Assert.Equal(125, festo.Setpoint(1));
                // The reading is scaled back: 125 / 10 = 12.5.
                Assert.Equal(12.5, await dispenser.GetPressureAsync(0));
                await dispenser.DispenseAsync(0);
                // Dispensing on index 0 switches channel 5 on; stopping switches it off again.
                Assert.True(rig.Outputs[5]);
                await dispenser.StopDispensingAsync(0);
                Assert.False(rig.Outputs[5]);
            }
        }

        [Fact]
        public async Task WithFlippedOutputsTheRegulatorReportsThePressureOfTheDispenserAsked()
        {
            using (var festo = new FestoStandIn(AnyLocalPort))
            {
                var rig = new ToolRig(ToolType.Ambient);
                // Built as by the helper above, but with the second flag true.
                var dispenser = new FestoRegulatorController(new IPEndPoint(IPAddress.Loopback, festo.Port), 0, 50, rig.Provider.Object, DispenseChannels(), false, true, null);
                dispenser.StartCommunicationThread(rig.Physical.Object);

                Assert.True(await dispenser.SetPressureAsync(12.5, 0));
                // With the flag set, index 0's pressure arrives on regulator output 2 instead of
                // 1.
                Assert.Equal(125, festo.Setpoint(2));
                Assert.Equal(12.5, await dispenser.GetPressureAsync(0));
                // The reading follows the dispenser index asked for, not the regulator output:
                // index 1 was never set and reads 0.
                Assert.Equal(0, await dispenser.GetPressureAsync(1));
            }
        }

        [Fact]
        public async Task TheSyringeDispenserIsProgrammedOnceItsToolIsIdentified()
        {
            using (var festo = new FestoStandIn(AnyLocalPort))
            using (var allMotion = new AllMotionDispenserStandIn(AnyLocalPort))
            {
                var rig = new ToolRig(ToolType.AmbientMechanicalDispense);
                var channels = DispenseChannels();
                var syringe = new AllMotionMechanicalDispenser(new AllMotionMechanicalDispenseCalibration { Port = allMotion.Port }, 0, 50, rig.Provider.Object, channels[0]);
                // The composite wraps the regulator controller and the syringe drive.
                var dispenser = new FestoAllMotionMechanicalDispenser(Festo(festo, rig), syringe);
                dispenser.StartCommunicationThread(rig.Physical.Object);
                // Before any tool has been identified the pressure is refused and false returned.
                Assert.False(await dispenser.SetPressureAsync(12.5, 0));

                // Raising the tool change lets the dispenser program the syringe drive on its own
                // thread, so the test polls below.
                rig.ToolChanged();
                var set = false;
                // Up to 100 tries 100 ms apart, about 10 s, stopping at the first accepted
                // pressure.
                for (int i = 0; i < 100 && !set; i++)
                {
                    await Task.Delay(100);
                    set = await dispenser.SetPressureAsync(12.5, 0);
                }
                Assert.True(set);
                Assert.Equal(2, allMotion.Programs.Count);
                Assert.Equal(12.5, await dispenser.GetPressureAsync(0));
                // With the mechanical-dispense tool the pressure went to the syringe: regulator
                // output 1 stays at 0.
                Assert.Equal(0, festo.Setpoint(1));
            }
        }

        [Fact]
        public async Task TheCordisControllersTakeThePressureOfTheirAirLine()
        {
            using (var line1 = new CordisStandIn(AnyLocalPort))
            using (var line2 = new CordisStandIn(AnyLocalPort, "000002"))
            {
                var rig = new ToolRig(ToolType.Ambient);
                var calibration = new DispenserCalibration { Host = "127.0.0.1", Port = line1.Port, Port2 = line2.Port };
                // The last argument is an empty output array.
                var dispenser = new ClippardCordisDispenser(rig.Provider.Object, calibration, DispenseChannels(), new OutputDigitalChannel[0]);

                // Index 1 goes to the second line only; the first line keeps 0.
                Assert.True(await dispenser.SetPressureAsync(12.5, 1));
                Assert.Equal(12.5, line2.SetPercent);
                Assert.Equal(0, line1.SetPercent);
                Assert.Equal(12.5, await dispenser.GetPressureAsync(1));
                await dispenser.DispenseAsync(1);
                // Index 1 dispenses on channel 6, the second entry of the channel array.
                Assert.True(rig.Outputs[6]);
                await dispenser.StopDispensingAsync(1);
                Assert.False(rig.Outputs[6]);
            }
        }

        [Fact]
        public async Task TheIdeaDriveInTestModeClampsThePressureForAnAspirateTool()
        {
            var rig = new ToolRig(ToolType.AmbientAspirateHighResolution);
            var dispenser = new IdeaDriveMechanicalDispenser(new AmbientMechanicalDispenseCustomCalibration(), 5, 40, rig.Provider.Object, DispenseChannels()[0])
            {
                IsTestModeEnabled = true,
            };
            dispenser.StartCommunicationThread(rig.Physical.Object);

            // 50 is accepted and true returned, but the stored pressure is clamped to 40, the
            // second number passed to the constructor.
            Assert.True(await dispenser.SetPressureAsync(50, 0));
            Assert.Equal(40, await dispenser.GetPressureAsync(0));
            // a new pressure with the same tool still mounted is taken
            Assert.True(await dispenser.SetPressureAsync(20, 0));
            Assert.Equal(20, await dispenser.GetPressureAsync(0));
            // Both pressure changes leave the dispenser in the Good state.
            Assert.Equal(DispenserState.Good, dispenser.DispenserState);
            await dispenser.DispenseAsync(0);
            Assert.True(rig.Outputs[5]);
            await dispenser.StopDispensingAsync(0);
            Assert.False(rig.Outputs[5]);
        }

        [Fact]
        public async Task CordisAndAllMotionTakeThePressureByTool()
        {
            using (var line1 = new CordisStandIn(AnyLocalPort))
            using (var line2 = new CordisStandIn(AnyLocalPort, "000002"))
            using (var allMotion = new AllMotionDispenserStandIn(AnyLocalPort))
            {
                var rig = new ToolRig(ToolType.Ambient);
                var channels = DispenseChannels();
                var cordis = new ClippardCordisDispenser(rig.Provider.Object, new DispenserCalibration { Host = "127.0.0.1", Port = line1.Port, Port2 = line2.Port },
                    channels, new OutputDigitalChannel[0]);
                var syringe = new AllMotionMechanicalDispenser(new AllMotionMechanicalDispenseCalibration { Port = allMotion.Port }, 0, 50, rig.Provider.Object, channels[0]);
                // The same pair of lines as the previous test, now combined with the syringe
                // drive.
                var dispenser = new CordisAllMotionMechanicalDispenser(cordis, syringe);
                dispenser.StartCommunicationThread(rig.Physical.Object);

                Assert.True(await dispenser.SetPressureAsync(20, 0));
                Assert.Equal(20, line1.SetPercent);
                // The composite reports 86.0, not the 50 the syringe drive was built with.
                Assert.Equal(86.0, dispenser.MaximumPressure);
                Assert.Empty(allMotion.Programs);
            }
        }

        [Fact]
        public async Task TheViproHeadIsFedByTheSecondCordisLine()
        {
            using (var line1 = new CordisStandIn(AnyLocalPort))
            using (var line2 = new CordisStandIn(AnyLocalPort, "000002"))
            using (var vipro = new ViproStandIn(AnyLocalPort))
            using (var controller = new EpsonControllerStandIn("secret"))
            {
                // the shipped calibration with the Cordis + Vipro dispenser, its outputs 98 and 99 on the controller, the head identified at 6 V
                CalibrationValues calibration;
                // The shipped default file is read straight with XmlSerializer, not through the
                // working calibration file, so this test leaves that file alone.
                using (var reader = File.OpenRead(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "calibration_Default.xml")))
                    calibration = (CalibrationValues)new XmlSerializer(typeof(CalibrationValues)).Deserialize(reader);
                // The dispenser type selects the combined line-and-head controller that
                // DispenserFactory builds below.
                calibration.Dispenser = new DispenserCalibration { Type = DispenserType.CordisVipro, Host = "127.0.0.1", Port = line1.Port, Port2 = line2.Port };
                // No delay before the first command and 5 s for the tool controller to start.
                calibration.AmbientViproHead500 = new AmbientViproHead500Calibration { Port = vipro.Port, FirstCommandDelaySeconds = 0, ToolControllerStartUpTimeoutSeconds = 5 };
                calibration.Channels.OutputDigitalChannels.Add(new OutputDigitalChannel { OutputDigitalEnum = OutputDigitalEnum.DispenserPrimary, Channel = 98, Type = OutputDigitalChannel.CommandType.Dispense });
                calibration.Channels.OutputDigitalChannels.Add(new OutputDigitalChannel { OutputDigitalEnum = OutputDigitalEnum.DispenserSecondary, Channel = 99, Type = OutputDigitalChannel.CommandType.Dispense });
                // The head's identification entry uses 6; the reading of 600 set later is what
                // identifies it.
                calibration.Identification.Tools.Add(new ToolIdentification(ToolType.AmbientViproHead500, 6, 0.5f, 0.25f));
                // A tool of the head's type is added to the physical objects so the model has one
                // to mount.
                calibration.PhysicalObjects.Tools = calibration.PhysicalObjects.Tools.Concat(new[] { new Tool { ToolType = ToolType.AmbientViproHead500, Identifier = Guid.NewGuid() } }).ToArray();

                // joined as the start joins them
                IPEndPoint Local(int port) => new IPEndPoint(IPAddress.Loopback, port);
                var robot = new EpsonParallel(Local(controller.RemotePort), "secret", Local(controller.SpelPort), Local(controller.StatusPort),
                    Local(controller.PointsPort), Local(controller.HealthPort), calibration);
                var ready = new ManualResetEventSlim();
                robot.ReadyForCommands += (s, e) => ready.Set();
                var board = new MicrocontrollerBoard(calibration.Channels);
                // The cast fails if the factory does not return the combined controller for this
                // type.
                var dispenser = (CordisViproDispenser)DispenserFactory.CreateDispenser(calibration, robot);
                // The same dispenser instance is handed to the physical model and then started
                // with it.
                var physical = new PhysicalProvider(robot, board, null, calibration, dispenser: dispenser);
                // The robot client gets the model's robot only after the model exists, since the
                // model was built with the client.
                robot.Robot = (Robot)physical.Robot;
                dispenser.StartCommunicationThread(physical);
                // Waits up to 20 s for the robot client to report ready for commands.
                Assert.True(ready.Wait(20000), "clients not started");

                // the head is identified on the arm; the dispenser resets it on its own thread (dropping the power output), then the feed
                var reset = new ManualResetEventSlim();
                // The handler signals when output 98 is reported at 0, the power drop of the head
                // reset.
                robot.RobotDigitalOutputsChanged += (s, e) => { if (e.Outputs.Any(o => o.Channel == 98 && o.Value == 0)) reset.Set(); };
                // Channel 3 is the arm's identification input in the shipped file, and 600 matches
                // the head's entry.
                board.SetAnalogInputStateFloat(3, 600);
                Assert.True(reset.Wait(5000), "head not reset");

                // A feed of 5 is refused with ArgumentOutOfRangeException; 20 is taken.
                await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => dispenser.StartMaterialFeedAsync(5));
                await dispenser.StartMaterialFeedAsync(20);
                Assert.True(controller.GetOutput(98));
                Assert.Equal(20, line2.SetPercent);
                await dispenser.SetMechanicalDispensingParametersAsync(0.1, 1, 0.5, 0.05, 1);
                Assert.StartsWith("/1g", vipro.Program);
                await dispenser.StopMaterialFeedAsync();
                Assert.Equal(0, line2.SetPercent);
            }
        }

        [Fact]
        public async Task TheViproHeadIsProgrammedAndRefusesRatesAboveItsLimit()
        {
            using (var vipro = new ViproStandIn(AnyLocalPort))
            {
                var dispenser = new ViscotecViproDispenser(new AmbientViproHead500Calibration { Port = vipro.Port });
                // The head dispenser is given the rig's physical model directly; no communication
                // thread is started here.
                dispenser.PhysicalProvider = new ToolRig(ToolType.AmbientViproHead500).Physical.Object;
                await dispenser.SetMechanicalDispensingParametersAsync(0.1, 1, 0.5, 0.05, 1);
                Assert.StartsWith("/1g", vipro.Program);
                // A rate of 1e9 is above the head's limit and throws ArgumentOutOfRangeException.
                await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => dispenser.SetMechanicalDispensingParametersAsync(0.1, 1e9, 0.5, 0, 0));
            }
        }
    }
}
