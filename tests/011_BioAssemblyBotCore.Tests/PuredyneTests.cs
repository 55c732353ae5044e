using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Calibration.Gpio;
using BioAssemblyBot.Core.Calibration.Microcontroller;
using BioAssemblyBot.Core.DispensingTool;
using BioAssemblyBot.Core.DispensingTool.Puredyne;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Orchestration.MechanicalDispenser;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Physical.Dispenser;
using BioAssemblyBot.Core.Provider;
using BioAssemblyBot.Core.Tests.Tools;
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
        private const long Origin = 2000000000;
        private readonly InterfaceFake<IEventSender> _events = new InterfaceFake<IEventSender>();

        private static ToolRig KitBRig()
        {
            var rig = new ToolRig(ToolType.AmbientPuredyneKitB);
            rig.Provider.Set("StatusOk", true).Set("PrintState", PrintStates.Dispensing);
            rig.Physical.Set("CurrentPuredyneKitBMotorController", new PuredyneKitBMotorController());
            return rig;
        }

        private static AmbientPuredyneKitBCalibration KitB(int port) =>
            new AmbientPuredyneKitBCalibration { IsEnabled = true, Port = port, ToolConnectedInitializationDelaySeconds = 0, TimeoutSeconds = 2 };

        /// <summary>Waits until the tool has configured its axis after the tool change (position reset).</summary>
        private static async Task<double> ConfiguredPosition(AmbientPuredyneDispensingTool tool)
        {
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
            return double.NaN;
        }

        private OrchestratalToken Run(AmbientPuredyneDispensingTool tool, ToolRig rig, double volume, double rate, DispensingToolDirection direction)
        {
            // as OrchestrationFactory.CreatePuredyneDispenseOrWithdrawOrchestration builds it
            var token = new OrchestratalToken(new PuredyneDispenseOrWithdrawOrchestration(tool, _events.Object, rig.Provider.Object, volume, 2, rate, direction, DispensingToolStart.Immediately));
            new Conductor().Process(token);
            return token;
        }

        [Fact]
        public async Task DispenseAndWithdrawMoveTheAxisByTheVolumeAndATooHighRateIsRefused()
        {
            using (var ez = new EzStepperStandIn(new IPEndPoint(IPAddress.Loopback, 0), 4))
            {
                var rig = KitBRig();
                var tool = new AmbientPuredyneDispensingTool(KitB(ez.Port), rig.Provider.Object, new InterfaceFake<IDispenserProvider>().Object);
                tool.StartCommunicationThread(rig.Physical.Object);
                rig.ToolChanged();
                Assert.Equal(Origin, await ConfiguredPosition(tool));

                var dispense = Run(tool, rig, 1, 3.5, DispensingToolDirection.Dispense);
                Assert.Equal(OrchestratalStatus.Finished, dispense.Result);
                Assert.Equal(Origin + 6866, (await tool.GetStatusAsync()).Position);
                Assert.Equal(24033, ez.Setting(1, 3, "V"));

                var withdraw = Run(tool, rig, 0.5, 1, DispensingToolDirection.Withdraw);
                Assert.Equal(OrchestratalStatus.Finished, withdraw.Result);
                Assert.Equal(Origin + 6866 - 3433, (await tool.GetStatusAsync()).Position);

                var tooFast = Run(tool, rig, 1, 5, DispensingToolDirection.Dispense);
                Assert.Equal(OrchestratalStatus.Faulted, tooFast.Result);
                Assert.Equal("Rate '5' is too high; maximum is '3.5'.", tooFast.FailureReasons.Single().Message);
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
                foreach (var pair in named)
                {
                    calibration.Dispenser.Type = pair.Key;
                    dispenser = DispenserFactory.CreateDispenser(calibration, rig.Provider.Object);
                    Assert.IsType(pair.Value, dispenser);
                }

                // the last one, Festo + AllMotion + Puredyne, with the kit B tool mounted
                dispenser.StartCommunicationThread(rig.Physical.Object);
                rig.ToolChanged();
                var tool = ((FestoAllMotionPuredyneDispenser)dispenser).Puredyne;
                Assert.Equal(Origin, await ConfiguredPosition(tool));
                Assert.Equal(1, dispenser.AirLineCount);
                for (int i = 0; i < 100 && !await dispenser.SetPressureAsync(5, 0); i++)
                    Thread.Sleep(100);
                Assert.Equal(50, festo.Setpoint(1));

                await dispenser.SetMechanicalDispensingParametersAsync(0.5, 1, 2, 0.25, 3);
                Assert.Equal(3433, ez.Setting(1, 3, "aSR"));
                Assert.Equal(1716, ez.Setting(1, 3, "aRR"));
                Assert.Equal(6866, ez.Setting(1, 3, "aRV"));
                Assert.Equal(13733, ez.Setting(1, 3, "aFV"));
                Assert.Equal(20600, ez.Setting(1, 3, "aBV"));

                await dispenser.DispenseAsync(0);
                Assert.True(rig.Outputs[5]);
                await dispenser.StopDispensingAsync(0);
                Assert.False(rig.Outputs[5]);
            }
        }
    }
}
