using BioAssemblyBot.Core.Calibration.Gpio;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BioAssemblyBot.Core.Gpio.Diagnostic
{
    /// <summary>
    /// Data arguments for the DiagnosticGpioAnalogInputs event.
    /// </summary>
    [Serializable]
    [DataContract]
    [KnownType(typeof(DiagnosticAnalogInputsChangedEventArgs))]
    public sealed class DiagnosticAnalogInputsChangedEventArgs
    {
        /// <summary>
        /// Instantiate this GPIO object.
        /// </summary>
        public DiagnosticAnalogInputsChangedEventArgs()
        {
            // The list starts empty so callers can add inputs straight away. The DataContract
            // serializer does not run this constructor, so after deserialization the list is null
            // unless the data carries it.
            Inputs = new List<AnalogInput>();
        }

        /// <summary>
        /// Analog input values.
        /// </summary>
        [DataMember]
        public List<AnalogInput> Inputs { get; set; }

        /// <summary>
        /// Describes the properties of a single analog input.
        /// </summary>
        [Serializable]
        [DataContract]
        [KnownType(typeof(AnalogInput))]
        [KnownType(typeof(InputAnalogEnum))]
        public sealed class AnalogInput
        {
            /// <summary>
            /// Instantiate this GPIO analog input object.
            /// </summary>
            public AnalogInput(int channel, List<InputAnalogEnum> types, DateTime? when)
            {
                // Channel and Types can only be set here. Value stays at 0 until a caller assigns
                // it.
                Channel = channel;
                Types = types;
                // A null timestamp is replaced with the current UTC time at construction, not with
                // the time the value was read.
                When = when ?? DateTime.UtcNow;
            }
            /// <summary>
            /// ADC analog input channel.
            /// </summary>
            [DataMember]
            public int Channel { get; private set; }
            /// <summary>
            /// The current value of this input.
            /// </summary>
            [DataMember]
            public float Value { get; set; }
            /// <summary>
            /// The signals associated with thisinput.
            /// </summary>
            [DataMember]
            public List<InputAnalogEnum> Types { get; private set; }
            /// <summary>
            /// The time associated with the creation of this object.
            /// </summary>
            [DataMember]
            public DateTime When { get; private set; }
        }
    }
}
