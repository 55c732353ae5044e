// Stand-in for the microcontroller board (a device): part 011 talks to it through IMicrocontroller and
// IGpioDevice, and no file implements either. It keeps the board's digital inputs and outputs and its analog
// inputs and outputs, laid out as the calibration's "Microcontroller" channels say (digital inputs by their
// bit field value, the rest by channel number), and raises the events the code subscribes to when a value
// changes: the change events per signal group, ValueChanged per digital input, the analog events by the
// input's purpose (robot tool, stage, media container, storage bay), and a status message per output change.
// Lights switch the Lights output; the robot controller reset drives the ResetRobotController output high
// for the off time, then low. Connect/Disconnect change the connection state.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BioAssemblyBot.Core.Calibration.Gpio;
using BioAssemblyBot.Core.Gpio;
using BioAssemblyBot.Core.Gpio.Diagnostic;
using BioAssemblyBot.Core.Microcontroller;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Physical.Dispenser;

namespace MicrocontrollerStandIn
{
    public sealed class MicrocontrollerBoard : IMicrocontroller, IGpioDevice
    {
        private readonly object _lock = new object();
        private readonly GpioBaseCalibration _channels;
        private readonly SortedDictionary<int, int> _digitalInputs = new SortedDictionary<int, int>();
        private readonly SortedDictionary<int, int> _digitalOutputs = new SortedDictionary<int, int>();
        private readonly SortedDictionary<int, float> _analogInputs = new SortedDictionary<int, float>();
        private readonly SortedDictionary<int, float> _analogOutputs = new SortedDictionary<int, float>();
        private bool _connected;

        /// <param name="channels">The calibration's channel layout (CalibrationValues.Channels).</param>
        public MicrocontrollerBoard(GpioBaseCalibration channels)
        {
            _channels = channels;
            foreach (var c in channels.InputDigitalChannels.Where(c => c.DeviceIdentifier == GpioManager.MicrocontrollerDeviceName))
                _digitalInputs[c.BitFieldValue] = 0;
            foreach (var c in channels.OutputDigitalChannels.Where(c => c.DeviceIdentifier == GpioManager.MicrocontrollerDeviceName))
                _digitalOutputs[c.Channel] = 0;
            foreach (var c in channels.InputAnalogChannels.Where(c => c.DeviceIdentifier == GpioManager.MicrocontrollerDeviceName))
                _analogInputs[c.Channel] = 0;
            foreach (var c in channels.OutputAnalogChannels.Where(c => c.DeviceIdentifier == GpioManager.MicrocontrollerDeviceName))
                _analogOutputs[c.Channel] = 0;
        }

        public event EventHandler<DiagnosticDigitalInputsChangedEventArgs> DigitalInputsChanged;
        public event EventHandler<DiagnosticDigitalOutputsChangedEventArgs> DigitalOutputsChanged;
        public event EventHandler<DiagnosticAnalogInputsChangedEventArgs> AnalogInputsChanged;
        public event EventHandler<DiagnosticAnalogOutputsChangedEventArgs> AnalogOutputsChanged;
        public event EventHandler<MicrocontrollerInputAnalogEventArgs> OnRobotToolValueChangedEvent;
        public event EventHandler<MicrocontrollerInputAnalogEventArgs> OnStageTemperatureValueChangedEvent;
        public event EventHandler<MicrocontrollerInputAnalogEventArgs> OnMediaContainerTemperatureValueChangedEvent;
        public event EventHandler<MicrocontrollerInputAnalogEventArgs> OnRobotToolIdentificationChangedEvent;
        public event EventHandler<MicrocontrollerInputAnalogEventArgs> OnStorageBayToolIdentificationChangedEvent;
        public event EventHandler<MicrocontrollerInputAnalogEventArgs> OnRobotToolTemperatureValueChangedEvent;
        public event EventHandler<MicrocontrollerInputAnalogEventArgs> OnStorageBayTemperatureValueChangedEvent;
        public event EventHandler<MicrocontrollerStatusUpdateEventArgs> OnStatusMessageReceivedEvent;
        public event EventHandler<DiscreteValueChangedEventArgs> ValueChanged;
        public event EventHandler ConnectionStateChanged;

        public IDispenserProvider Dispenser { get; set; }

        public bool Lights { get; private set; }

        /// <summary>How many reset pulses the robot controller has been sent.</summary>
        public int RobotControllerResets { get; private set; }

        public bool Connected => _connected;

        public bool Ready => _connected;

        public ushort CurrentFrameRate => 0;

        public ushort BallparkFrameRate => 0;

        public void Run() => Connect();

        public void Connect() => SetConnected(true);

        public void Disconnect() => SetConnected(false);

        private void SetConnected(bool connected)
        {
            if (_connected == connected)
                return;
            _connected = connected;
            ConnectionStateChanged?.Invoke(this, EventArgs.Empty);
        }

        public DiagnosticDigitalInputsChangedEventArgs DigitalInputs
        {
            get
            {
                lock (_lock)
                {
                    var args = new DiagnosticDigitalInputsChangedEventArgs();
                    foreach (var input in _digitalInputs)
                    {
                        var types = _channels.GetInputDigitalEnumsFromBitFieldValue(input.Key, GpioManager.MicrocontrollerDeviceName);
                        args.Inputs.Add(new DiagnosticDigitalInputsChangedEventArgs.DigitalInput(input.Key, types.Select(t => t.Item1).ToList(), null, types.Any(t => t.Item2))
                        {
                            Value = input.Value
                        });
                    }
                    return args;
                }
            }
        }

        public DiagnosticDigitalOutputsChangedEventArgs DigitalOutputs
        {
            get
            {
                lock (_lock)
                {
                    var args = new DiagnosticDigitalOutputsChangedEventArgs();
                    foreach (var output in _digitalOutputs)
                        args.Outputs.Add(new DiagnosticDigitalOutputsChangedEventArgs.DigitalOutput(output.Key, _channels.GetOutputDigitalEnumsFromChannelNumber(output.Key, GpioManager.MicrocontrollerDeviceName), null) { Value = output.Value });
                    return args;
                }
            }
        }

        public DiagnosticAnalogInputsChangedEventArgs AnalogInputs
        {
            get
            {
                lock (_lock)
                {
                    var args = new DiagnosticAnalogInputsChangedEventArgs();
                    foreach (var input in _analogInputs)
                        args.Inputs.Add(new DiagnosticAnalogInputsChangedEventArgs.AnalogInput(input.Key, AnalogInputTypes(input.Key), null) { Value = input.Value });
                    return args;
                }
            }
        }

        public DiagnosticAnalogOutputsChangedEventArgs AnalogOutputs
        {
            get
            {
                lock (_lock)
                {
                    var args = new DiagnosticAnalogOutputsChangedEventArgs();
                    foreach (var output in _analogOutputs)
                    {
                        var types = _channels.OutputAnalogChannels
                            .Where(c => c.Channel == output.Key && c.DeviceIdentifier == GpioManager.MicrocontrollerDeviceName)
                            .Select(c => c.OutputAnalogEnum).ToList();
                        args.Outputs.Add(new DiagnosticAnalogOutputsChangedEventArgs.AnalogOutput(output.Key, types, null) { Value = output.Value });
                    }
                    return args;
                }
            }
        }

        private List<InputAnalogEnum> AnalogInputTypes(int channel) =>
            _channels.InputAnalogChannels
                .Where(c => c.Channel == channel && c.DeviceIdentifier == GpioManager.MicrocontrollerDeviceName)
                .Select(c => c.InputAnalogEnum).ToList();

        /// <summary>The channel is the input's bit field value, as the calibration names it.</summary>
        public bool SetDigitalInputState(int? channel, bool value)
        {
            if (!channel.HasValue)
                return false;
            lock (_lock)
            {
                if (_digitalInputs.TryGetValue(channel.Value, out int old) && old == (value ? 1 : 0))
                    return true;
                _digitalInputs[channel.Value] = value ? 1 : 0;
            }
            ValueChanged?.Invoke(this, new DiscreteValueChangedEventArgs(channel.Value, value));
            DigitalInputsChanged?.Invoke(this, DigitalInputs);
            return true;
        }

        public bool SetDigitalOutputState(int? channel, bool value)
        {
            if (!channel.HasValue)
                return false;
            lock (_lock)
                _digitalOutputs[channel.Value] = value ? 1 : 0;
            foreach (var type in _channels.GetOutputDigitalEnumsFromChannelNumber(channel.Value, GpioManager.MicrocontrollerDeviceName))
                OnStatusMessageReceivedEvent?.Invoke(this, new MicrocontrollerOutputDigitalEventArgs(DateTime.UtcNow, value, type));
            DigitalOutputsChanged?.Invoke(this, DigitalOutputs);
            return true;
        }

        public bool SetAnalogInputStateInt(int? channel, int value) => SetAnalogInputStateFloat(channel, value);

        public bool SetAnalogInputStateFloat(int? channel, float value)
        {
            if (!channel.HasValue)
                return false;
            lock (_lock)
                _analogInputs[channel.Value] = value;
            var signal = (ushort)Math.Max(0, Math.Min(ushort.MaxValue, Math.Round(value)));
            foreach (var type in AnalogInputTypes(channel.Value))
                AnalogEvent(type)?.Invoke(this, new MicrocontrollerInputAnalogEventArgs(DateTime.UtcNow, signal, type));
            AnalogInputsChanged?.Invoke(this, AnalogInputs);
            return true;
        }

        public bool SetAnalogOutputStateInt(int? channel, int value) => SetAnalogOutputStateFloat(channel, value);

        public bool SetAnalogOutputStateFloat(int? channel, float value)
        {
            if (!channel.HasValue)
                return false;
            lock (_lock)
                _analogOutputs[channel.Value] = value;
            AnalogOutputsChanged?.Invoke(this, AnalogOutputs);
            return true;
        }

        /// <summary>The analog event a signal of this purpose is reported on, by the enum's name.</summary>
        private EventHandler<MicrocontrollerInputAnalogEventArgs> AnalogEvent(InputAnalogEnum type)
        {
            string name = type.ToString();
            if (name == nameof(InputAnalogEnum.RobotToolValue)) return OnRobotToolValueChangedEvent;
            if (name == nameof(InputAnalogEnum.RobotToolTemperatureValue)) return OnRobotToolTemperatureValueChangedEvent;
            if (name == nameof(InputAnalogEnum.RobotToolIdentification)) return OnRobotToolIdentificationChangedEvent;
            if (name.StartsWith("Stage") && name.Contains("Temperature")) return OnStageTemperatureValueChangedEvent;
            if (name.Contains("MediaContainer") && name.Contains("Temperature")) return OnMediaContainerTemperatureValueChangedEvent;
            if (name.Contains("BayToolIdentification")) return OnStorageBayToolIdentificationChangedEvent;
            if (name.Contains("BayToolTemperature")) return OnStorageBayTemperatureValueChangedEvent;
            return null;
        }

        public void SetLights(bool state, IPhysicalProvider provider)
        {
            Lights = state;
            var output = _channels.OutputDigital(OutputDigitalEnum.Lights, GpioManager.MicrocontrollerDeviceName, false);
            if (output.HasValue)
                SetDigitalOutputState(output, state);
        }

        /// <summary>Drives the reset output high for offTimeMs, then low; the call returns at once.</summary>
        public void ResetRobotController(ushort offTimeMs)
        {
            RobotControllerResets++;
            var output = _channels.OutputDigital(OutputDigitalEnum.ResetRobotController, GpioManager.MicrocontrollerDeviceName, false);
            if (!output.HasValue)
                return;
            SetDigitalOutputState(output, true);
            Task.Delay(offTimeMs).ContinueWith(_ => SetDigitalOutputState(output, false));
        }
    }
}
