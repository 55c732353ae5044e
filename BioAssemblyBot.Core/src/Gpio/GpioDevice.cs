/*
 * Holds the description of a GPIO device in a form DataContractSerializer can persist: an
 * identifier, the first addressable channel and channel count for analog inputs, analog outputs,
 * digital inputs and digital outputs, a parsed version and a list of signal configurations. The
 * constructor copies its arguments into public fields, parses the version text and starts an empty
 * configuration list. The class also implements IGpioDevice, which brings in the diagnostic
 * snapshot properties, change events and per-channel state setters.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using BioAssemblyBot.Core.Gpio.Diagnostic;

namespace BioAssemblyBot.Core.Gpio
{
    /// <summary>
    /// Only fields marked DataMember are written out; the events are not. DataContractSerializer
    /// does not run the constructor, so a field missing from the data, such as
    /// SignalConfigurations, stays null after reading.
    /// </summary>
    [DataContract]
    public class GpioDevice : IGpioDevice
    {
        [DataMember]
        public string DeviceId;
        /// <summary>
        /// Each first-addressable channel is paired with the matching Number field below; both are
        /// stored as given, with no check for negative values or overlap.
        /// </summary>
        [DataMember]
        public int FirstAddressableAnalogInputChannel;
        [DataMember]
        public int FirstAddressableAnalogOutputChannel;
        [DataMember]
        public int FirstAddressableDigitalInputChannel;
        [DataMember]
        public int FirstAddressableDigitalOutputChannel;
        [DataMember]
        public int NumberAnalogInputs;
        [DataMember]
        public int NumberAnalogOutputs;
        [DataMember]
        public int NumberDigitalInputs;
        [DataMember]
        public int NumberDigitalOutputs;
        [DataMember]
        public Version Version;

        [DataMember]
        public List<GpioSignalConfiguration> SignalConfigurations;

        /// <summary>
        /// The calbetorIdentifier argument becomes DeviceId unchanged, and may be null.
        /// </summary>
        public GpioDevice(string calbetorIdentifier, int firstAddressableAnalogInputChannel, int firstAddressableAnalogOutputChannel, int firstAddressableDigitalInputChannel, int firstAddressableDigitalOutputChannel, int numberAnalogInputs, int numberAnalogOutputs, int numberDigitalInputs, int numberDigitalOutputs, string version)
        {
            DeviceId = calbetorIdentifier;
            FirstAddressableAnalogInputChannel = firstAddressableAnalogInputChannel;
            FirstAddressableAnalogOutputChannel = firstAddressableAnalogOutputChannel;
            FirstAddressableDigitalInputChannel = firstAddressableDigitalInputChannel;
            FirstAddressableDigitalOutputChannel = firstAddressableDigitalOutputChannel;
            NumberAnalogInputs = numberAnalogInputs;
            NumberAnalogOutputs = numberAnalogOutputs;
            NumberDigitalInputs = numberDigitalInputs;
            NumberDigitalOutputs = numberDigitalOutputs;
            // System.Version parses dotted numeric text, so "1.2.3" gives Major 1, Minor 2, Build
            // 3. Null, one-part or non-numeric text makes the constructor throw before
            // SignalConfigurations is set.
            Version = new Version(version);
            // Starts empty so callers can add configurations without a null check.
            SignalConfigurations = new List<GpioSignalConfiguration>();
        }

        public event EventHandler<DiagnosticDigitalInputsChangedEventArgs> DigitalInputsChanged;
        public event EventHandler<DiagnosticDigitalOutputsChangedEventArgs> DigitalOutputsChanged;
        public event EventHandler<DiagnosticAnalogInputsChangedEventArgs> AnalogInputsChanged;
        public event EventHandler<DiagnosticAnalogOutputsChangedEventArgs> AnalogOutputsChanged;

        public DiagnosticAnalogInputsChangedEventArgs AnalogInputs
        {
            get
            {
                throw new NotImplementedException("Not implemented");
            }
        }
        public DiagnosticAnalogOutputsChangedEventArgs AnalogOutputs
        {
            get
            {
                throw new NotSupportedException("Not implemented");
            }
        }
        public DiagnosticDigitalInputsChangedEventArgs DigitalInputs
        {
            get
            {
                throw new NotImplementedException("Not implemented");
            }
        }
        public DiagnosticDigitalOutputsChangedEventArgs DigitalOutputs
        {
            get
            {
                throw new NotImplementedException("Not implemented");
            }
        }

        public bool SetDigitalInputState(int? channel, bool value)
        {
            throw new NotImplementedException("Not implemented");
        }
        public bool SetDigitalOutputState(int? channel, bool value)
        {
            throw new NotImplementedException("Not implemented");
        }
        public bool SetAnalogInputStateInt(int? channel, int value)
        {
            throw new NotImplementedException("Not implemented");
        }
        public bool SetAnalogInputStateFloat(int? channel, float value)
        {
            throw new NotImplementedException("Not implemented");
        }
        public bool SetAnalogOutputStateInt(int? channel, int value)
        {
            throw new NotImplementedException("Not implemented");
        }
        public bool SetAnalogOutputStateFloat(int? channel, float value)
        {
            throw new NotImplementedException("Not implemented");
        }
    }
}
