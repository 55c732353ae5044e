using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Calibration.Gpio;
using BioAssemblyBot.Core.Calibration.Microcontroller;
using BioAssemblyBot.Core.DispensingTool;
using BioAssemblyBot.Core.DispensingTool.Puredyne;
using BioAssemblyBot.Core.Orchestration;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Orchestration.Inject;
using BioAssemblyBot.Core.Orchestration.MechanicalDispenser;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Physical.Dispenser;
using BioAssemblyBot.Core.Provider;
using BioAssemblyBot.Core.Tests.Tools;
using BioAssemblyBot.Epson;
using Calbetor.Data.Injection.Planar;
using CALBETOR.Core.Geometry;
using EpsonController;
using MicrocontrollerStandIn;
using Newtonsoft.Json;
using DeviceStandIns;
using DispenserStandIns;
using Xunit;

namespace BioAssemblyBot.Core.Tests
{
    /// <summary>
    /// The Puredyne kit B dispensing tool on the EZ4AXIS stand-in (axis 3 of address 1, as calibrated):
    /// 58368 steps per 8.5 uL rotation, so 1 uL is 6866 steps; the tool counts from 2000000000.
    /// </summary>
    [Collection("Calibration file")]
    public sealed class PuredyneTests : IClassFixture<OrchestrationCalibrationFile>
    {
        /// <summary>
        /// Position the tool reports once it has configured its axis after a tool change; every
        /// expected position is an offset from it.
        /// </summary>
        private const long Origin = 2000000000;
        /// <summary>
        /// One event-sender fake, shared by every orchestration that Run builds in a test.
        /// </summary>
        private readonly InterfaceFake<IEventSender> _events = new InterfaceFake<IEventSender>();

        /// <summary>
        /// The rig reports StatusOk and the Dispensing print state, so the refused run at the end
        /// of the first test can be shown to leave that state as it was.
        /// </summary>
        private static ToolRig KitBRig()
        {
            var rig = new ToolRig(ToolType.AmbientPuredyneKitB);
            rig.Provider.Set("StatusOk", true).Set("PrintState", PrintStates.Dispensing);
            rig.Physical.Set("CurrentPuredyneKitBMotorController", new PuredyneKitBMotorController());
            return rig;
        }

        /// <summary>
        /// A zero initialization delay and a 2 s timeout keep the tests from waiting on the tool's
        /// own delays.
        /// </summary>
        private static AmbientPuredyneKitBCalibration KitB(int port) =>
            new AmbientPuredyneKitBCalibration { IsEnabled = true, Port = port, ToolConnectedInitializationDelaySeconds = 0, TimeoutSeconds = 2 };

        /// <summary>Waits until the tool has configured its axis after the tool change (position reset).</summary>
        private static async Task<double> ConfiguredPosition(AmbientPuredyneDispensingTool tool)
        {
            // Polls 100 times at 50 ms, about 5 s in all; exceptions are swallowed because the
            // status call can fail while the tool is still connecting.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    var position = (await tool.GetStatusAsync()).Position;
                    if (position == Origin) return position;
                }
                catch (Exception) { }
                Thread.Sleep(50);
            }
            // NaN never equals Origin, so a timeout fails the caller's assertion instead of
            // hanging.
            return double.NaN;
        }

        private OrchestratalToken Run(AmbientPuredyneDispensingTool tool, ToolRig rig, double volume, double rate, DispensingToolDirection direction)
        {
            // Builds the dispense or withdraw orchestration to start immediately; Process runs it
            // synchronously, so the token's Result is final once Run returns.
            var token = OrchestrationFactory.CreatePuredyneDispenseOrWithdrawOrchestration(tool, _events.Object, rig.Provider.Object, volume, 2, rate, direction, DispensingToolStart.Immediately);
            new Conductor().Process(token);
            return token;
        }

        [Fact]
        public async Task DispenseAndWithdrawMoveTheAxisByTheVolumeAndATooHighRateIsRefused()
        {
            // Port 0 lets the OS pick a free loopback port, which the tool reads back through
            // ez.Port.
            using (var ez = new EzStepperStandIn(new IPEndPoint(IPAddress.Loopback, 0), 4))
            {
                var rig = KitBRig();
                var tool = new AmbientPuredyneDispensingTool(KitB(ez.Port), rig.Provider.Object, new InterfaceFake<IDispenserProvider>().Object);
                tool.StartCommunicationThread(rig.Physical.Object);
                rig.ToolChanged();
                // Every position below is checked against Origin, so the tool change must have
                // reset the axis before any run.
                Assert.Equal(Origin, await ConfiguredPosition(tool));

                var dispense = Run(tool, rig, 1, 3.5, DispensingToolDirection.Dispense);
                Assert.Equal(OrchestratalStatus.Finished, dispense.Result);
                Assert.Equal(Origin + 6866, (await tool.GetStatusAsync()).Position);
                // 3.5 uL/s at 6866.8 steps per uL is 24033.9, which the tool truncates to the
                // velocity 24033 on axis 3 of address 1.
                Assert.Equal(24033, ez.Setting(1, 3, "V"));

                var withdraw = Run(tool, rig, 0.5, 1, DispensingToolDirection.Withdraw);
                Assert.Equal(OrchestratalStatus.Finished, withdraw.Result);
                // Withdrawing 0.5 uL moves back 3433 steps, about half of 6866.
                Assert.Equal(Origin + 6866 - 3433, (await tool.GetStatusAsync()).Position);

                var tooFast = Run(tool, rig, 1, 5, DispensingToolDirection.Dispense);
                Assert.Equal(OrchestratalStatus.Faulted, tooFast.Result);
                // 3.5 uL/s is the highest accepted rate, so 5 is refused with a single failure
                // reason.
                Assert.Equal("Rate '5' is too high; maximum is '3.5'.", tooFast.FailureReasons.Single().Message);
                // The position is still Origin + 3433, so the refused run moved nothing.
                Assert.Equal(Origin + 3433, (await tool.GetStatusAsync()).Position);
                Assert.Equal(PrintStates.Dispensing, rig.Provider.Object.PrintState);
            }
        }

        [Fact]
        public async Task TheFactoryBuildsTheNamedDispenserAndTheKitBCycleReachesItsDevices()
        {
            using (var festo = new FestoStandIn(new IPEndPoint(IPAddress.Loopback, 0)))
            using (var ez = new EzStepperStandIn(new IPEndPoint(IPAddress.Loopback, 0), 4))
            {
                var rig = KitBRig();
                var calibration = new CalibrationValues
                {
                    Dispenser = new DispenserCalibration { Host = "127.0.0.1", Port = festo.Port, MaximumPressure = 50 },
                    Channels = new MicrocontrollerChannelCalibration(),
                };
                calibration.Channels.OutputDigitalChannels = new List<OutputDigitalChannel> { new OutputDigitalChannel { Channel = 5, Type = OutputDigitalChannel.CommandType.Dispense }, new OutputDigitalChannel { Channel = 6, Type = OutputDigitalChannel.CommandType.Dispense } };
                calibration.AmbientPuredyneKitB = KitB(ez.Port);
                var named = new Dictionary<DispenserType, Type>
                {
                    [DispenserType.Festo] = typeof(FestoRegulatorController),
                    [DispenserType.FestoAllMotion] = typeof(FestoAllMotionMechanicalDispenser),
                    [DispenserType.CordisAllMotion] = typeof(CordisAllMotionMechanicalDispenser),
                    [DispenserType.CordisAllMotionPuredyneKitB] = typeof(CordisAllMotionPuredyneDispenser),
                    [DispenserType.NoDispenser] = typeof(NoDispenser),
                    [DispenserType.FestoAllMotionPuredyneKitB] = typeof(FestoAllMotionPuredyneDispenser),
                };
                IDispenserProvider dispenser = null;
                // The dispenser type is switched and the factory called once per entry; the
                // dispenser that is kept is the one built on the last pass.
                foreach (var pair in named)
                {
                    calibration.Dispenser.Type = pair.Key;
                    dispenser = DispenserFactory.CreateDispenser(calibration, rig.Provider.Object);
                    Assert.IsType(pair.Value, dispenser);
                }

                // the last one, Festo + AllMotion + Puredyne, with the kit B tool mounted
                dispenser.StartCommunicationThread(rig.Physical.Object);
                rig.ToolChanged();
                // This cast relies on the last entry enumerated being FestoAllMotionPuredyneKitB.
                var tool = ((FestoAllMotionPuredyneDispenser)dispenser).Puredyne;
                Assert.Equal(Origin, await ConfiguredPosition(tool));
                Assert.Equal(1, dispenser.AirLineCount);
                // Retried every 100 ms, up to 100 times, until the regulator connection accepts
                // the pressure.
                for (int i = 0; i < 100 && !await dispenser.SetPressureAsync(5, 0); i++)
                    Thread.Sleep(100);
                Assert.Equal(50, festo.Setpoint(1));

                // Each volume is converted to steps with truncation: 0.5 gives aSR 3433, 1 gives
                // aRV 6866, 2 gives aFV 13733, 0.25 gives aRR 1716 and 3 gives aBV 20600.
                await dispenser.SetMechanicalDispensingParametersAsync(0.5, 1, 2, 0.25, 3);
                Assert.Equal(3433, ez.Setting(1, 3, "aSR"));
                Assert.Equal(1716, ez.Setting(1, 3, "aRR"));
                Assert.Equal(6866, ez.Setting(1, 3, "aRV"));
                Assert.Equal(13733, ez.Setting(1, 3, "aFV"));
                Assert.Equal(20600, ez.Setting(1, 3, "aBV"));

                // Dispenser index 0 drives output 5, the first Dispense channel in the
                // calibration, and stopping clears it again.
                await dispenser.DispenseAsync(0);
                Assert.True(rig.Outputs[5]);
                await dispenser.StopDispensingAsync(0);
                Assert.False(rig.Outputs[5]);
            }
        }

        [Fact]
        public async Task WithTheSessionMockedTheCycleReachesNoDevice()
        {
            // Binding to port 0 and stopping the listener at once yields a port number with
            // nothing listening on it.
            var closed = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            var port = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            var rig = KitBRig();
            var tool = new AmbientPuredyneDispensingTool(KitB(port), rig.Provider.Object, new InterfaceFake<IDispenserProvider>().Object);
            tool.StartCommunicationThread(rig.Physical.Object);
            // Mocking is enabled before any command is sent; the test passes when the parameter
            // call and the cycle below complete without throwing, although no device is reachable.
            await tool.SetMockEnablementAsync(PuredyneMockEnablement.Enabled);

            // nothing listens on the port
            await tool.SetMechanicalDispensingParametersAsync(0.5, 1, 2, 0.25, 3);
            await tool.CompleteDispensingCycle();
        }
    }

    /// <summary>
    /// One planar injection as the factory builds it (CreatePerformPlanarInjectionsOrchestration with a mode and index),
    /// EpsonParallel on the controller stand-in and the Puredyne tool on the EZ4AXIS stand-in: the needle goes along the
    /// approach path, over the port, in and out while the tool dispenses, and leaves by the depart path; the dispense
    /// is stopped once the needle is out, so the axis has advanced by less than the whole volume.
    /// </summary>
    [Collection("Calibration file")]
    public sealed class PlanarInjectionTests
    {
        /// <summary>
        /// Folder of the assembly that holds CalibrationValues, where calibration_.xml is written.
        /// </summary>
        private static readonly string BinFolder = Path.GetDirectoryName(typeof(CalibrationValues).Assembly.Location);

        [Theory]
        [InlineData(false)]
        [InlineData(true)] // the whole set, here of one injection
        public void OneInjectionRunsTheNeedleThroughThePortWhileTheToolDispenses(bool wholeSet)
        {
            // The current contents of the two planar files are kept (null when a file is absent)
            // so the finally block can put them back.
            var saved = new[] { Paths.PlanarInjectionCradle, Paths.PlanarInjectionSet }.Select(f => File.Exists(f) ? File.ReadAllText(f) : null).ToArray();
            Directory.CreateDirectory(Paths.Root);
            // The cradle has the port along Y at X 400, Z 100, a two-point approach path and a
            // two-point depart path that ends at (350, 0, 300).
            File.WriteAllText(Paths.PlanarInjectionCradle, JsonConvert.SerializeObject(new PlanarInjectionCradleConfiguration
            {
                ToolOrientation = new PointUVW(0, 0, 180),
                InjectionPortStartPoint = new Point3d(400, 0, 100),
                InjectionPortEndPoint = new Point3d(400, 60, 100),
                CradleApproachPath = { new SixAxisPoint(new Point3d(400, 0, 300), new PointUVW(0, 0, 180)), new SixAxisPoint(new Point3d(400, 30, 200), new PointUVW(0, 0, 180)) },
                CradleDepartPath = { new SixAxisPoint(new Point3d(400, 30, 250), new PointUVW(0, 0, 180)), new SixAxisPoint(new Point3d(350, 0, 300), new PointUVW(0, 0, 180)) },
            }));
            // One injection of 1 uL at 2 uL/s; 2 uL/s gives the velocity 13733 checked at the end.
            File.WriteAllText(Paths.PlanarInjectionSet, JsonConvert.SerializeObject(new PlanarInjectionSet
            {
                NeedleTipOffset = new Point3d(0, 0, 0), InsertSpeed = 5, InsertAcceleration = 5, WithdrawAcceleration = 5, InjectionAcceleration = 2,
                Injections = { new PlanarInjection { InsertionPoint = new PointXZ(30, 20), InsertionAngleDegrees = 0, InsertionDepth = 5, InjectionVolume = 1, InjectionRate = 2 } },
            }));
            // The default calibration is copied to calibration_.xml and committed through the
            // writable lock before the read-only values are taken.
            File.WriteAllText(Path.Combine(BinFolder, "calibration_.xml"),
                File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "calibration_Default.xml")));
            var writable = CalibrationValues.GetWritableLock();
            // The lock is released even if the commit throws.
            try { CalibrationValues.CommitWritableLock(writable); }
            finally { CalibrationValues.ReleaseWritableLock(); }
            var calibration = CalibrationValues.GetReadOnly();
            try
            {
                using (var controller = new EpsonControllerStandIn("secret"))
                using (var ez = new EzStepperStandIn(new IPEndPoint(IPAddress.Loopback, 0), 4))
                {
                    IPEndPoint Local(int port) => new IPEndPoint(IPAddress.Loopback, port);
                    var robot = new EpsonParallel(Local(controller.RemotePort), "secret", Local(controller.SpelPort), Local(controller.StatusPort),
                        Local(controller.PointsPort), Local(controller.HealthPort), calibration);
                    var ready = new ManualResetEventSlim();
                    robot.ReadyForCommands += (s, e) => ready.Set();
                    var physical = new PhysicalProvider(robot, new MicrocontrollerBoard(calibration.Channels), null, calibration);
                    // The robot and the physical provider refer to each other, so the robot's
                    // Robot is set only after the provider has built it.
                    robot.Robot = (Robot)physical.Robot;
                    // Waits up to 20 s for the clients, then up to 10 s for StatusOk with the
                    // Ready print state, before the home move.
                    Assert.True(ready.Wait(20000), "clients not started");
                    var until = DateTime.Now.AddSeconds(10);
                    while (!(robot.StatusOk && robot.PrintState == PrintStates.Ready) && DateTime.Now < until) Thread.Sleep(50);
                    Assert.True(robot.MoveToSafety()); // the home move
                    // Calibration is set here and checked at the end, so the injection must leave
                    // the print state as it was.
                    robot.PrintState = PrintStates.Calibration;
                    // The tool takes the robot as its provider and its status source.
                    var tool = new AmbientPuredyneDispensingTool(new AmbientPuredyneKitBCalibration { Port = ez.Port, TimeoutSeconds = 2 }, robot, new InterfaceFake<IDispenserProvider>().Object);
                    tool.StartCommunicationThread(physical);

                    var token = wholeSet ? OrchestrationFactory.CreatePerformPlanarInjectionsOrchestration(tool, new InterfaceFake<IEventSender>().Object, robot)
                        : OrchestrationFactory.CreatePerformSinglePlanarInjectionOrchestration(tool, 0, new InterfaceFake<IEventSender>().Object, robot);
                    // The Conductor runs on a worker task so a run that never ends fails after 60
                    // s instead of blocking the test.
                    Assert.True(Task.Run(() => new Conductor().Process(token)).Wait(TimeSpan.FromSeconds(60)), "the injections never end");

                    Assert.Equal(OrchestratalStatus.Finished, token.Result);
                    // The pose, rounded to 3 decimals, equals the last depart point, so the needle
                    // left by the depart path.
                    Assert.Equal(new[] { 350.0, 0, 300 }, controller.Pose.Take(3).Select(v => Math.Round(v, 3)));
                    // Waits for the tool to be ready before the position is read.
                    tool.WaitForReady().Wait();
                    var position = tool.GetStatus().Position;
                    // The axis moved, but by less than the 6866 steps of 1 uL, because the
                    // dispense was stopped once the needle came out.
                    Assert.InRange(position, 1, 6865);
                    Assert.Equal(13733, ez.Setting(1, 3, "V"));
                    Assert.Equal(PrintStates.Calibration, robot.PrintState);
                }
            }
            finally
            {
                // Only the two planar files are restored: each is rewritten with its saved text or
                // deleted if it did not exist before.
                var files = new[] { Paths.PlanarInjectionCradle, Paths.PlanarInjectionSet };
                for (int i = 0; i < 2; i++)
                    if (saved[i] == null) File.Delete(files[i]); else File.WriteAllText(files[i], saved[i]);
            }
        }
    }
}
