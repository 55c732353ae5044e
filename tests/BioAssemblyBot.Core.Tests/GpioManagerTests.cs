/*
 * Drives GpioManager by enum against a MicrocontrollerBoard built from the local channels and the
 * GPIO service that the GpioStandInTest base exposes as Server. Each enum is routed by its
 * channel's DeviceIdentifier: an identifier such as "IO-A" sends the call to the service, and no
 * identifier sends it to the board. The tests check digital and analog reads and writes, and batch
 * writes that span both sides. They also check the safety and e-stop events raised from board
 * input changes, an e-stop started by a robot poll, imager door debouncing, the lights, and the
 * timed robot controller reset pulse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BioAssemblyBot.Core.Calibration.Gpio;
using BioAssemblyBot.Core.Gpio;
using BioAssemblyBot.Core.Gpio.Diagnostic;
using BioAssemblyBot.Core.Provider;
using BioAssemblyBot.Core.Tests.Tools;
using MicrocontrollerStandIn;
using Xunit;

namespace BioAssemblyBot.Core.Tests
{
    /// <summary>
    /// I/O by enum through GpioManager, joined as the start joins it: the microcontroller board
    /// stand-in, no robot controller, and the GPIO service stand-in.
    /// </summary>
    [Collection("GPIO service")]
    public sealed class GpioManagerTests : GpioStandInTest
    {
        private readonly MicrocontrollerBoard _board;
        private readonly GpioManager _io;

        public GpioManagerTests()
        {
            // Calibration returns the calibration and hands out the service's channel lists, so
            // each mapping below goes either to the board's local list or to the service's list.
            var calibration = Calibration(out var service);
            var local = calibration.Channels;
            // Bit field values are single-bit masks: 1, 2 and 4 become bits 0, 1 and 2, as the Bit
            // assertion in the e-stop test confirms for 1.
            local.InputDigitalChannels.Add(new InputDigitalChannel { InputDigitalEnum = InputDigitalEnum.EmergencyPushButton, BitFieldValue = 1 });
            local.InputDigitalChannels.Add(new InputDigitalChannel { InputDigitalEnum = InputDigitalEnum.LeftDoor, BitFieldValue = 2 });
            local.InputDigitalChannels.Add(new InputDigitalChannel { InputDigitalEnum = InputDigitalEnum.Lights, BitFieldValue = 4 });
            local.OutputDigitalChannels.Add(new OutputDigitalChannel { OutputDigitalEnum = OutputDigitalEnum.Lights, Channel = 0 });
            // Listed locally but tagged "IO-A": the batch and reset tests expect this output on
            // the service's channel 3, so routing follows the identifier and not the list it sits
            // in.
            local.OutputDigitalChannels.Add(new OutputDigitalChannel { OutputDigitalEnum = OutputDigitalEnum.ResetRobotController, Channel = 3, DeviceIdentifier = "IO-A" });
            service.InputDigitalChannels.Add(new InputDigitalChannel { InputDigitalEnum = InputDigitalEnum.Tip, BitFieldValue = 8, DeviceIdentifier = "IO-A" });
            service.OutputDigitalChannels.Add(new OutputDigitalChannel { OutputDigitalEnum = OutputDigitalEnum.PwmSignal1, Channel = 6, DeviceIdentifier = "IO-A" });
            service.InputAnalogChannels.Add(new InputAnalogChannel { InputAnalogEnum = InputAnalogEnum.StageTemperatureValue, Channel = 2, DeviceIdentifier = "IO-A" });
            // Takes the first declared OutputAnalogEnum value, so the test needs no particular
            // member name; the analog test reads it back the same way.
            service.OutputAnalogChannels.Add(new OutputAnalogChannel { OutputAnalogEnum = (OutputAnalogEnum)Enum.GetValues(typeof(OutputAnalogEnum)).GetValue(0), Channel = 1, DeviceIdentifier = "IO-A" });

            _board = new MicrocontrollerBoard(local);
            // A null robot provider leaves the board and the service as the only I/O sources.
            _io = new GpioManager(null, _board, calibration);
        }

        [Fact]
        public void ReadsAndSetsDigitalAndAnalogIoByEnum()
        {
            // PwmSignal1 maps to IO-A channel 6, so the service's own state has to change, not
            // only the manager's view of it.
            Assert.True(_io.SetDigitalOutput(OutputDigitalEnum.PwmSignal1, true));
            Assert.True(Server.DigitalOutput("IO-A", 6));
            Assert.True(_io.GetDigitalOutput(OutputDigitalEnum.PwmSignal1));
            // One call mixes two service outputs; both take effect, clearing channel 6 and raising
            // channel 3.
            Assert.True(_io.SetDigitalOutputs(new List<Tuple<OutputDigitalEnum, bool>>
            {
                Tuple.Create(OutputDigitalEnum.PwmSignal1, false), Tuple.Create(OutputDigitalEnum.ResetRobotController, true)
            }));
            Assert.False(Server.DigitalOutput("IO-A", 6));
            Assert.True(Server.DigitalOutput("IO-A", 3));

            // Tip is input 8 on IO-A; it reads false until the service's input is changed
            // directly.
            Assert.False(_io.GetDigitalInput(InputDigitalEnum.Tip));
            Server.SetDigitalInput("IO-A", 8, true);
            Assert.True(_io.GetDigitalInput(InputDigitalEnum.Tip));
            // SetDigitalInput by enum also writes through, so the following read sees false.
            Assert.True(_io.SetDigitalInput(InputDigitalEnum.Tip, false));
            Assert.False(_io.GetDigitalInput(InputDigitalEnum.Tip));

            var outputAnalog = (OutputAnalogEnum)Enum.GetValues(typeof(OutputAnalogEnum)).GetValue(0);
            Assert.True(_io.SetAnalogOutputFloat(outputAnalog, 2.5f));
            Assert.Equal(2.5, Server.AnalogOutput("IO-A", 1));
            // Analog input state is written to IO-A channel 2 and read back from the manager's
            // per-device snapshot.
            Assert.True(_io.SetAnalogInputStateFloat(InputAnalogEnum.StageTemperatureValue, 36.5f));
            Assert.Equal(36.5f, _io.AnalogInputs("IO-A").Inputs.Single(i => i.Channel == 2).Value);

            // The microcontroller's channels are read from the board.
            Assert.True(_io.SetDigitalInput(GpioManager.MicrocontrollerDeviceName, 2, true));
            // Value 2 on the microcontroller is LeftDoor's bit field value, so the enum read sees
            // the set.
            Assert.True(_io.GetDigitalInput(InputDigitalEnum.LeftDoor));

            // Unmapped enums are unknown, not off.
            Assert.Null(_io.GetDigitalInput(InputDigitalEnum.RightDoor));
            // PwmSignal2 has no mapping, so the set fails instead of silently doing nothing.
            Assert.False(_io.SetDigitalOutput(OutputDigitalEnum.PwmSignal2, true));
        }

        [Fact]
        public void BatchSetWritesMicrocontrollerAndServiceOutputs()
        {
            Assert.True(_io.SetDigitalOutputs(new List<Tuple<OutputDigitalEnum, bool>>
            {
                Tuple.Create(OutputDigitalEnum.Lights, true), Tuple.Create(OutputDigitalEnum.PwmSignal1, true)
            }));
            // Lights has no DeviceIdentifier, so it lands on board channel 0, stored as 1.
            Assert.Equal(1, _board.DigitalOutputs.Outputs.Single(o => o.Channel == 0).Value);
            Assert.True(Server.DigitalOutput("IO-A", 6));
        }

        [Fact]
        public void SafetyInputChangeRaisesTheSafetyAndEStopEvents()
        {
            _board.SetDigitalInputState(1, true);   // push button released (closed circuit)
            _board.SetDigitalInputState(2, true);   // door closed
            Assert.False(_io.EstopActive);
            Assert.True(_io.AllSafetyElements());

            // The events run on the thread pool in any order: subscribed after the set-up's events, and
            // set only by the states the press must raise.
            var estop = new ManualResetEventSlim();
            var button = new ManualResetEventSlim();
            DiscreteValueChangedEventArgs buttonArgs = null;
            // The handlers ignore the states raised by the set-up; only e-stop true and button
            // false count.
            _io.EStopChanged += (s, e) => { if (e.State) estop.Set(); };
            _io.EmergencyPushButtonChanged += (s, e) => { if (!e.State) { buttonArgs = e; button.Set(); } };

            _board.SetDigitalInputState(1, false);  // push button pressed
            Assert.True(estop.Wait(5000));
            Assert.True(button.Wait(5000));
            Assert.True(_io.EstopActive);
            // buttonArgs is assigned before button.Set, so once the wait succeeds it is non-null.
            Assert.Equal(0, buttonArgs.Bit);   // the channel of bit field value 1

            _board.SetDigitalInputState(1, true);
            // The button is released again, so the e-stop that stays active comes from the open
            // door.
            _board.SetDigitalInputState(2, false);  // door opened: e-stop, and the safety elements fail
            Assert.True(_io.EstopActive);
            Assert.False(_io.LeftDoor);
            Assert.False(_io.AllSafetyElements());
        }

        [Fact]
        public void RobotInputsAllReadingZeroAtStartRaiseTheEStop()
        {
            var robot = new InterfaceFake<IRobotProvider>();
            // InterfaceFake answers GetDigitalInputs with one input on channel 0 that is mapped to
            // RightDoor and has Value 0.
            robot.On["GetDigitalInputs"] = _ => new DiagnosticDigitalInputsChangedEventArgs { Inputs = { new DiagnosticDigitalInputsChangedEventArgs.DigitalInput(0, new List<InputDigitalEnum> { InputDigitalEnum.RightDoor }, null, false) { Value = 0 } } };
            // A separate manager with a fresh calibration shares _board, so the local button and
            // door can be set closed before Run.
            var io = new GpioManager(robot.Object, _board, Calibration(out _));
            _board.SetDigitalInputState(1, true);   // push button released
            _board.SetDigitalInputState(2, true);   // left door closed
            Assert.False(io.EstopActive);

            io.Run();   // the robot's right door reads 0 (open) from the first poll on
            // The finally runs whether or not the wait succeeds, so Enabled is set false before
            // the test ends.
            try { Assert.True(SpinWait.SpinUntil(() => io.EstopActive, 5000)); }
            finally { io.Enabled = false; }
        }

        [Fact]
        public void ImagerDoorsClosedAgainWithinTheDebounceWindowReadClosed()
        {
            var calibration = Calibration(out _);
            calibration.Channels.InputDigitalChannels.Add(new InputDigitalChannel { InputDigitalEnum = InputDigitalEnum.ImagerAllDoorsSafety, BitFieldValue = 16 });
            var board = new MicrocontrollerBoard(calibration.Channels);
            var io = new GpioManager(null, board, calibration);
            // Going high first makes the next step a real falling edge.
            board.SetDigitalInputState(16, true);
            board.SetDigitalInputState(16, false);  // imager doors opened
            Assert.False(io.ImagerDoorsSafety);

            board.SetDigitalInputState(16, true);   // closed again at once, and no input follows
            // No further input arrives, so the manager must settle the debounce by itself within 5
            // s.
            Assert.True(SpinWait.SpinUntil(() => io.ImagerDoorsSafety, 5000));
        }

        [Fact]
        public void LightsSwitchOnTheMicrocontroller()
        {
            // Targets the microcontroller device by name with a null third argument; the Lights
            // property and board channel 0 must agree.
            _io.SetLights(GpioManager.MicrocontrollerDeviceName, true, null);
            Assert.True(_io.Lights);
            Assert.Equal(1, _board.DigitalOutputs.Outputs.Single(o => o.Channel == 0).Value);

            _io.SetLights(GpioManager.MicrocontrollerDeviceName, false, null);
            Assert.False(_io.Lights);
            Assert.Equal(0, _board.DigitalOutputs.Outputs.Single(o => o.Channel == 0).Value);
        }

        [Fact]
        public void RobotControllerResetPulsesTheResetOutput()
        {
            // The reset is possible because ResetRobotController is mapped, on IO-A channel 3.
            Assert.True(_io.CanAutomaticallyResetRobotController());
            var reset = _io.AutomaticallyResetRobotControllerAsync("IO-A", 1000);
            // Waiting 900 ms, less than the 1000 passed in, makes sure the high state is seen
            // before the pulse could end.
            var high = SpinWait.SpinUntil(() => Server.DigitalOutput("IO-A", 3), 900);
            Assert.True(high);
            Assert.False(reset.IsCompleted);
            Assert.True(reset.Wait(5000));
            Assert.False(Server.DigitalOutput("IO-A", 3));
        }
    }
}
