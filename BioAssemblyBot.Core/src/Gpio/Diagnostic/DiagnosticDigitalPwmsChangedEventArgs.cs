using BioAssemblyBot.Core.Calibration.Gpio;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BioAssemblyBot.Core.Gpio.Diagnostic
{
    /// <summary>
    /// Data arguments for the DiagnosticGpioDigitalPwms event.
    /// </summary>
    [Serializable]
    [DataContract]
    [KnownType(typeof(DiagnosticDigitalPwmsChangedEventArgs))]
    public sealed class DiagnosticDigitalPwmsChangedEventArgs
    {
        /// <summary>
        /// Instantiate this GPIO object.
        /// </summary>
        public DiagnosticDigitalPwmsChangedEventArgs()
        {
            // The list starts empty. The DataContract serializer does not run this constructor, so
            // after deserialization the list is null unless the data carries it.
            Pwms = new List<DigitalPwm>();
        }

        /// <summary>
        /// Digital pwm output values.
        /// </summary>
        [DataMember]
        public List<DigitalPwm> Pwms { get; set; }

        /// <summary>
        /// Describes the properties of a single digital pwm output.
        /// </summary>
        [Serializable]
        [DataContract]
        [KnownType(typeof(DigitalPwm))]
        [KnownType(typeof(OutputDigitalEnum))]
        public sealed class DigitalPwm
        {
            /// <summary>
            /// Instantiate this GPIO digital pwm output object.
            /// </summary>
            public DigitalPwm(int channel, List<OutputDigitalEnum> types, DateTime? when)
            {
                // Enabled, DutyCycle and Frequency start as false, 0 and 0 until a caller assigns
                // them.
                this.Channel = channel;
                this.Types = types;
                // A null timestamp is replaced with the current UTC time at construction.
                this.When = when ?? DateTime.UtcNow;
            }
            /// <summary>
            /// Device channel.
            /// </summary>
            [DataMember]
            public int Channel { get; private set; }
            /// <summary>
            /// Whether this pwm output is enabled.
            /// </summary>
            [DataMember]
            public bool Enabled { get; set; }
            /// <summary>
            /// The duty cycle of the pwm output.
            /// </summary>
            [DataMember]
            public int DutyCycle { get; set; }
            /// <summary>
            /// The frequency of the pwm output.
            /// </summary>
            [DataMember]
            public int Frequency { get; set; }
            /// <summary>
            /// The signals associated with this output.
            /// </summary>
            [DataMember]
            public List<OutputDigitalEnum> Types { get; private set; }
            /// <summary>
            /// The time associated with the creation of this object.
            /// </summary>
            [DataMember]
            public DateTime When { get; private set; }
        }
    }
}
