using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BioAssemblyBot.Core.Gpio.Diagnostic;

namespace BioAssemblyBot.Core.Gpio
{
    /// <summary>
    /// Asynchronous, per-device version of the GPIO contract. Each query returns a GpioResult
    /// paired with its data, so a caller must check the result before trusting the payload.
    /// </summary>
    public interface IGpioServiceController
    {
        event EventHandler<DiagnosticDigitalInputsChangedEventArgs> DigitalInputsChanged;

        event EventHandler<DiagnosticDigitalOutputsChangedEventArgs> DigitalOutputsChanged;

        event EventHandler<DiagnosticAnalogInputsChangedEventArgs> AnalogInputsChanged;

        event EventHandler<DiagnosticAnalogOutputsChangedEventArgs> AnalogOutputsChanged;

        Task<Tuple<GpioResult, DiagnosticDigitalInputsChangedEventArgs>> DigitalInputs(string deviceId);

        Task<Tuple<GpioResult, DiagnosticDigitalOutputsChangedEventArgs>> DigitalOutputs(string deviceId);

        Task<Tuple<GpioResult, DiagnosticDigitalPwmsChangedEventArgs>> DigitalPwms(string deviceId);

        Task<Tuple<GpioResult, DiagnosticAnalogInputsChangedEventArgs>> AnalogInputs(string deviceId);

        Task<Tuple<GpioResult, DiagnosticAnalogOutputsChangedEventArgs>> AnalogOutputs(string deviceId);

        /// <summary>
        /// Returns both the Diagnostic Digital and Analog Inputs currently stored in the software,
        /// without contacting the hardware.  The Diagnostic Digital Inputs assumed to be generated from
        /// the From Robot Digital Diagnostic event.
        /// </summary>
        Task<Tuple<GpioResult,
                DiagnosticAnalogInputsChangedEventArgs,
                DiagnosticDigitalInputsChangedEventArgs>> Inputs(string deviceId);

        /// <summary>
        /// Returns both the Diagnostic Digital and Analog Outputs currently stored in the software,
        /// without contacting the hardware.  The Diagnostic Digital Inputs assumed to be generated from
        /// the Robot Digital Diagnostic event.
        /// </summary>
        Task<Tuple<GpioResult,
                DiagnosticAnalogOutputsChangedEventArgs,
                DiagnosticDigitalOutputsChangedEventArgs>> Outputs(string deviceId);

        /// <summary>
        /// Returns all Diagnostic Inputs and Outputs.  The Diagnostic Digital Inputs assumed to be generated from
        /// the Robot Digital Diagnostic event.
        /// </summary>
        Task<Tuple<GpioResult,
                DiagnosticAnalogInputsChangedEventArgs,
                DiagnosticAnalogOutputsChangedEventArgs,
                DiagnosticDigitalInputsChangedEventArgs,
                DiagnosticDigitalOutputsChangedEventArgs>> All(string deviceId);

        /// <summary>
        /// Every setter returns only a GpioResult and carries no data, so success or failure must
        /// be read from that result.
        /// </summary>
        Task<GpioResult> SetDigitalInput(string deviceId, int? channel, bool value);

        Task<GpioResult> SetDigitalOutput(string deviceId, int? channel, bool value);

        /// <summary>
        /// Each pair holds a channel and the value to set on it, all for the one device.
        /// </summary>
        Task<GpioResult> SetDigitalOutputs(string deviceId, List<Tuple<int?, bool>> channelValueList);

        Task<GpioResult> SetDigitalOutputPwm(string deviceId, int? channel, bool enabled, int dutyCycle, int frequency);

        Task<GpioResult> SetAnalogInputInt(string deviceId, int? channel, int value);

        Task<GpioResult> SetAnalogInputFloat(string deviceId, int? channel, float value);

        Task<GpioResult> SetAnalogOutputInt(string deviceId, int? channel, int value);

        Task<GpioResult> SetAnalogOutputFloat(string deviceId, int? channel, float value);

        /// <summary>
        /// Connection state is tracked per device, so Connected, Ready and Connect all take a
        /// device identifier.
        /// </summary>
        void Run(string deviceId);

        bool Connected(string deviceId);

        bool Ready(string deviceId);

        void Connect(string deviceId);

        void Disconnect(string deviceId);

        ushort CurrentFrameRate(string deviceId);

        ushort BallparkFrameRate(string deviceId);

        IGpioDevice FindDevice(string deviceId);

        List<string> DeviceIdentifiers();
    }
}
