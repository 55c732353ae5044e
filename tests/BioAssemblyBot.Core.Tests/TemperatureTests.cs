/*
 * Runs stage temperature control end to end through the same objects the program builds. The
 * constructor starts from the base GPIO calibration and adds channels, a thermocouple, heating and
 * cooling PID modes, a HeatingCooling stage, an ambient tool and a C4 robot. From that it builds a
 * MicrocontrollerBoard, a GpioManager and a PhysicalProvider. Tests set the stage reading through
 * the board's analog input 0 and read the heating, cooling and fan outputs of device IO-A from the
 * GPIO server. Those outputs change asynchronously after a call, so WaitFor polls with a
 * ten-second limit instead of asserting at once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BAB_Service_Lib.Print;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Calibration.Gpio;
using BioAssemblyBot.Core.Calibration.PhysicalObject;
using BioAssemblyBot.Core.Calibration.Temperature;
using BioAssemblyBot.Core.Gpio;
using BioAssemblyBot.Core.Orchestration;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Physical.Robots;
using BioAssemblyBot.Core.Provider;
using BioAssemblyBot.Core.Temperature;
using BioAssemblyBot.Core.Tests.Tools;
using MicrocontrollerStandIn;
using Xunit;

namespace BioAssemblyBot.Core.Tests
{
    /// <summary>
    /// Stage temperature PID, joined as the program joins it: the physical model built from the
    /// calibration, the stage's temperature read by the microcontroller board stand-in, its heating,
    /// cooling and fan outputs on the GPIO service stand-in.
    /// </summary>
    [Collection("GPIO service")]
    public sealed class TemperatureTests : GpioStandInTest
    {
        /// <summary>
        /// Output channel numbers on device IO-A; Output reads the server's state by these numbers.
        /// </summary>
        private const int Heating = 1, Cooling = 2, Fan = 3;
        // Within 2 °C of the set point the request is halved.
        private static readonly TemperatureThrottle Throttle = new TemperatureThrottle(new[] { new TemperatureThrottleSetting(2, 50) });
        /// <summary>
        /// The board is both the source of the stage reading and the object whose
        /// DigitalOutputsChanged event the tool-signal test watches.
        /// </summary>
        private readonly MicrocontrollerBoard _board;
        private readonly PhysicalProvider _physical;
        /// <summary>
        /// Scripted to report connected and Ready; individual tests add StatusOk and RequestPause.
        /// </summary>
        private readonly InterfaceFake<IRobotProvider> _robot = new InterfaceFake<IRobotProvider>();

        public TemperatureTests()
        {
            // local is the calibration's channel list; it is edited in place before any object
            // below reads it.
            var calibration = Calibration(out var service);
            var local = calibration.Channels;
            local.InputDigitalChannels.Add(new InputDigitalChannel { InputDigitalEnum = InputDigitalEnum.EmergencyPushButton, BitFieldValue = 1 });
            // Outputs the start-up calibration checks ask for.
            var wired = new[] { OutputDigitalEnum.RobotToolPowerSignal, OutputDigitalEnum.EngageSchunk, OutputDigitalEnum.DisengageSchunk, OutputDigitalEnum.DispenserPrimary, OutputDigitalEnum.DispenserSecondary };
            // Channels 4 to 8 (4 + i for five outputs), clear of heating 1, cooling 2 and fan 3.
            for (int i = 0; i < wired.Length; i++)
                local.OutputDigitalChannels.Add(new OutputDigitalChannel { OutputDigitalEnum = wired[i], Channel = 4 + i });
            // The board reports the stage sensor in degrees (a straight-line calibration 0..100 = 0..100 °C).
            local.InputAnalogChannels.Add(new InputAnalogChannel { InputAnalogEnum = InputAnalogEnum.StageTemperatureValue, Channel = 0 });
            // Only these three outputs carry DeviceIdentifier IO-A, the device that Output
            // queries.
            local.OutputDigitalChannels.Add(new OutputDigitalChannel { OutputDigitalEnum = OutputDigitalEnum.StageHeatingSignal, Channel = Heating, DeviceIdentifier = "IO-A" });
            local.OutputDigitalChannels.Add(new OutputDigitalChannel { OutputDigitalEnum = OutputDigitalEnum.StageCoolingSignal, Channel = Cooling, DeviceIdentifier = "IO-A" });
            local.OutputDigitalChannels.Add(new OutputDigitalChannel { OutputDigitalEnum = OutputDigitalEnum.StageFanSignal, Channel = Fan, DeviceIdentifier = "IO-A" });
            // The two points (0, 0) and (100, 100) make a straight line on which the reading
            // equals the temperature: 25 in gives 25 °C out.
            calibration.TemperatureHardware.TemperatureMeasurement.Add(new ThermocoupleTransducer(TemperatureMeasurementHardware.Stage, "stage",
                new List<ThermocoupleTransducerDataPoint> { new ThermocoupleTransducerDataPoint(0, 0), new ThermocoupleTransducerDataPoint(100, 100) },
                0, 10, 1, null, 60, 10));
            // One stage-type setting, HeatingCooling, matching the stage in StagesV2 below, with
            // one PID mode for heating and one for cooling, both using Throttle.
            calibration.TemperatureSettings.TemperatureStageTypeSettings = new List<TemperatureStageTypeSetting>
            {
                new TemperatureStageTypeSetting
                {
                    StageType = StageType.HeatingCooling,
                    TemperaturePidModes = new List<TemperaturePidMode>
                    {
                        new TemperaturePidMode(TemperatureOperationMode.Heating, 100, 0.5, 1, Throttle),
                        new TemperaturePidMode(TemperatureOperationMode.Cooling, 100, 0, 0, Throttle),
                    },
                },
            };
            // A single stage under StageV2.DefaultName; the tests reach it as
            // PrimaryTemperatureStage.
            calibration.PhysicalObjects.StagesV2 = new[] { new StageV2 { Id = Guid.NewGuid(), Name = StageV2.DefaultName, StageType = StageType.HeatingCooling } };
            // An ambient tool, so the robot's temperature tool holder starts without a
            // heating/cooling tool.
            calibration.PhysicalObjects.Tools = new[] { new Tool(null, ToolType.Ambient, Guid.NewGuid()) };
            calibration.PhysicalObjects.Robots = new[] { new Robot
            {
                // The robot's three tool outputs are the wired channels 4, 5 and 6 above.
                RobotType = RobotType.C4, ControllerType = RobotControllerType.RC700Background,
                ToolDigitalOutputChannel1 = OutputDigitalEnum.RobotToolPowerSignal, ToolDigitalOutputChannel2 = OutputDigitalEnum.EngageSchunk, ToolDigitalOutputChannel3 = OutputDigitalEnum.DisengageSchunk,
            } };

            // Set returns the fake itself, so the two property values chain.
            _robot.Set("IsConnected", true).Set("PrintState", PrintStates.Ready);
            _board = new MicrocontrollerBoard(local);
            // The manager is built on the same board and calibration, and the provider receives
            // both, so the stage's outputs reach the GPIO server.
            var io = new GpioManager(null, _board, calibration);
            _physical = new PhysicalProvider(_robot.Object, _board, io, calibration);
        }

        /// <summary>
        /// True when the GPIO server reports that IO-A output as on.
        /// </summary>
        private bool Output(int channel) => Server.DigitalOutput("IO-A", channel);

        private static void WaitFor(Func<bool> condition, string what)
        {
            var watch = Stopwatch.StartNew();
            // Polls every 50 ms; the Assert fails the test once 10 s pass with the condition still
            // false.
            while (!condition())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10), "Timed out waiting for " + what);
                Thread.Sleep(50);
            }
        }

        [Fact]
        public void StageHeatsToItsSetPointThroughTheGpioOutputsAndTheShutoffTimerSwitchesItOff()
        {
            var stage = _physical.PrimaryTemperatureStage;
            // 25 °C is below the 37 °C set point, so the heater is expected on; the reading is
            // checked to one decimal place.
            _board.SetAnalogInputStateFloat(0, 25);
            Assert.Equal(25f, stage.CurrentTemperature.Value, 1);

            Assert.Equal(TemperatureStartResult.Success, stage.Start(TemperatureOperationMode.Heating, 37, TemperatureOffsetType.Stage));
            Assert.Equal(TemperatureOperationMode.Heating, stage.CurrentTemperatureOperationMode);
            WaitFor(() => Output(Heating), "the heating output to switch on below the set point");
            Assert.False(Output(Cooling));

            // Well above the set point the PID output falls to its minimum and the heater stays off.
            _board.SetAnalogInputStateFloat(0, 55);
            WaitFor(() => !Output(Heating), "the heating output to switch off above the set point");

            // Dropping back below the set point must switch the heater on again, which proves the
            // loop is still running before the shut-off.
            _board.SetAnalogInputStateFloat(0, 25);
            WaitFor(() => Output(Heating), "the heating output to switch on again");
            // A shut-off time of now is due at once; the provider resets it to null after
            // switching off, and WaitFor waits for that reset.
            _physical.TemperatureControlShutoffTime = DateTime.Now;
            WaitFor(() => _physical.TemperatureControlShutoffTime == null, "the shut-off timer");
            // After the shut-off, all three outputs are off and the stage has left Heating mode.
            Assert.False(Output(Heating));
            Assert.False(Output(Cooling));
            Assert.False(Output(Fan));
            Assert.NotEqual(TemperatureOperationMode.Heating, stage.CurrentTemperatureOperationMode);
        }

        [Fact]
        public void TheRobotToolSignalDelayFollowsTheHeatingCoolingModeSwitch()
        {
            var holder = _physical.Robot.TemperatureToolHolder;
            // without a heating/cooling tool nothing is switched, so only the base start's tool read (500 ms) is waited
            var watch = Stopwatch.StartNew();
            holder.Start(TemperatureOperationMode.Heating, 37);
            Assert.InRange(watch.ElapsedMilliseconds, 0, 1000);

            // Adding a HeatingCooling tool makes the next Start switch outputs, which is what the
            // timing below measures.
            holder.AddTool(new Tool(null, ToolType.HeatingCooling, Guid.NewGuid()));
            Thread.Sleep(1500); // the tool's own mode setting after it is added
            TimeSpan? switched = null;
            // ?? keeps only the time of the first output change.
            _board.DigitalOutputsChanged += (s, e) => switched = switched ?? watch.Elapsed;
            // Restarted after subscribing, so both times are measured from the Start call.
            watch.Restart();
            holder.Start(TemperatureOperationMode.Heating, 37);
            Assert.NotNull(switched);
            // Start returns at least 757 ms after the first output switch, so the call waits after
            // switching before it returns.
            Assert.True(watch.Elapsed - switched.Value >= TimeSpan.FromMilliseconds(757), "switched at " + switched + ", returned at " + watch.Elapsed);
        }

        [Fact]
        public void SetPointOutsideTheStageRangeIsRefused()
        {
            var stage = _physical.PrimaryTemperatureStage;
            _board.SetAnalogInputStateFloat(0, 25);

            // Both set points are rejected up front, 61 as too high and 9 as too low, so neither
            // output is ever switched on.
            Assert.Equal(TemperatureStartResult.FailureTemperatureTooHigh, stage.Start(TemperatureOperationMode.Heating, 61, TemperatureOffsetType.Stage));
            Assert.Equal(TemperatureStartResult.FailureTemperatureTooLow, stage.Start(TemperatureOperationMode.Cooling, 9, TemperatureOffsetType.Stage));
            Assert.False(Output(Heating));
            Assert.False(Output(Cooling));
        }

        [Fact]
        public void PreparingOnlyTheChamberFinishesOnceTheStageIsInRange()
        {
            CoreCalibrationFile.Ensure(); // a job reads the calibration file when it is made
            // The stage already reads the 37 °C target, so the wait can end without any change.
            _board.SetAnalogInputStateFloat(0, 37);
            // With this flag set the orchestration continues by itself once temperatures are
            // reached, instead of waiting for a user.
            _physical.CalibrationValues.TemperatureSettings.AutomaticallyContinueWhenTemperaturesHit = true;
            // If the orchestration asks for a pause, the robot then reports Paused.
            _robot.Set("StatusOk", true).On["RequestPause"] = a => { _robot.Set("PrintState", PrintStates.Paused); return null; };
            // the print names no tools: an empty list, not a null one
            var token = OrchestrationFactory.CreatePrepareTemperaturesOrchestration(_robot.Object, _physical, new Events(), TemperatureOperationMode.Heating, 37, new List<PrintToolTemperature>());

            // Process runs on a worker thread so a hang is caught by the 10 s Wait instead of
            // blocking the test run.
            Assert.True(Task.Run(() => new Conductor().Process(token)).Wait(10000), "the wait for temperatures never ended");
            Assert.Equal(OrchestratalStatus.Finished, token.Result);
        }
    }
}
