/*
 * Contract for a GPIO device covering four channel groups: digital and analog, inputs and outputs.
 * Each group is exposed both as a current snapshot property and as a change event, and both use
 * the same event-args type.
 */
using BioAssemblyBot.Core.Gpio.Diagnostic;
using System;

namespace BioAssemblyBot.Core.Gpio
{
    public interface IGpioDevice
    {
        event EventHandler<DiagnosticDigitalInputsChangedEventArgs> DigitalInputsChanged;

        event EventHandler<DiagnosticDigitalOutputsChangedEventArgs> DigitalOutputsChanged;

        event EventHandler<DiagnosticAnalogInputsChangedEventArgs> AnalogInputsChanged;

        event EventHandler<DiagnosticAnalogOutputsChangedEventArgs> AnalogOutputsChanged;

        DiagnosticAnalogInputsChangedEventArgs AnalogInputs { get; }

        DiagnosticAnalogOutputsChangedEventArgs AnalogOutputs { get; }

        DiagnosticDigitalInputsChangedEventArgs DigitalInputs { get; }

        DiagnosticDigitalOutputsChangedEventArgs DigitalOutputs { get; }

        /// <summary>
        /// Setters take a nullable channel number and return a bool result. The analog setters come
        /// in int and float forms, and digital ones take a bool value.
        /// </summary>
        bool SetAnalogInputStateInt(int? channel, int value);

        bool SetAnalogInputStateFloat(int? channel, float value);

        bool SetAnalogOutputStateInt(int? channel, int value);

        bool SetAnalogOutputStateFloat(int? channel, float value);

        bool SetDigitalInputState(int? channel, bool value);

        bool SetDigitalOutputState(int? channel, bool value);
    }
}
