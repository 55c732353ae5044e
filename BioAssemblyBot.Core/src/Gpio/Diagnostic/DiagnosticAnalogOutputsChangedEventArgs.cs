using BioAssemblyBot.Core.Calibration.Gpio;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BioAssemblyBot.Core.Gpio.Diagnostic
{
    /// <summary>
    /// Data arguments for the DiagnosticGpioAnalogOutputs event.
    /// </summary>
    [Serializable]
    [DataContract]
    [KnownType(typeof(DiagnosticAnalogOutputsChangedEventArgs))]
    public sealed class DiagnosticAnalogOutputsChangedEventArgs
    {
        /// <summary>
        /// Instantiate this GPIO object.
        /// </summary>
        public DiagnosticAnalogOutputsChangedEventArgs()
        {
            // The list starts empty so callers can add outputs straight away. The DataContract
            // serializer does not run this constructor, so after deserialization the list is null
            // unless the data carries it.
            Outputs = new List<AnalogOutput>();
        }

        /// <summary>
        /// Analog output values.
        /// </summary>
        [DataMember]
        public List<AnalogOutput> Outputs { get; set; }

        /// <summary>
        /// Describes the properties of a single analog output.
        /// </summary>
        [Serializable]
        [DataContract]
        [KnownType(typeof(AnalogOutput))]
        [KnownType(typeof(OutputAnalogEnum))]
        public sealed class AnalogOutput
        {
            /// <summary>
            /// Instantiate this GPIO analog output object.
            /// </summary>
            public AnalogOutput(int channel, List<OutputAnalogEnum> types, DateTime? when)
            {
                // Channel and Types can only be set here. Value stays at 0 until a caller assigns
                // it.
                Channel = channel;
                Types = types;
                // A null timestamp is replaced with the current UTC time at construction, not with
                // the time the value was set.
                When = when ?? DateTime.UtcNow;
            }
            /// <summary>
            /// ADC analog output channel.
            /// </summary>
            [DataMember]
            public int Channel { get; private set; }
            /// <summary>
            /// The current value of this output.
            /// </summary>
            [DataMember]
            public float Value { get; set; }
            /// <summary>
            /// The signals associated with this output.
            /// </summary>
            [DataMember]
            public List<OutputAnalogEnum> Types { get; private set; }
            /// <summary>
            /// The time associated with the creation of this object.
            /// </summary>
            [DataMember]
            public DateTime When { get; private set; }
        }
    }
}
