using BioAssemblyBot.Core.Calibration.Gpio;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BioAssemblyBot.Core.Gpio.Diagnostic
{
    /// <summary>
    /// Data arguments for the DiagnosticGpioDigitalInputs event.
    /// </summary>
    [Serializable]
    [DataContract]
    [KnownType(typeof(DiagnosticDigitalInputsChangedEventArgs))]
    public sealed class DiagnosticDigitalInputsChangedEventArgs
    {
        /// <summary>
        /// Instantiate this GPIO object.
        /// </summary>
        public DiagnosticDigitalInputsChangedEventArgs()
        {
            // The list starts empty so ValuesAsULong returns 0 until inputs are added.
            Inputs = new List<DigitalInput>();
        }

        /// <summary>
        /// Digital input values.
        /// </summary>
        [DataMember]
        public List<DigitalInput> Inputs { get; set; }

        /// <summary>
        /// Get the digital input values as an unsigned 64-bit int.
        /// </summary>
        public ulong ValuesAsULong
        {
            get
            {
                var count = Inputs.Count;
                // A ulong has only 64 bit positions, so a 65th input could not be placed.
                if (count > 64)
                {
                    throw new Exception($"{count} inputs exceeds the capacity of a 64 bit int");
                }
                // An empty list yields 0.
                ulong result = 0ul;
                for (var i = 0; i < count; i++)
                {
                    // List position, not Channel, picks the bit: Inputs[i] lands on bit i. Values
                    // 1, 0, 1 give 1 + 0 + 4 = 5. Value already has inversion applied.
                    result += (ulong)Inputs[i].Value << i;
                }
                return result;
            }
        }

        /// <summary>
        /// Describes the properties of a single digital input.
        /// </summary>
        [Serializable]
        [DataContract]
        [KnownType(typeof(DigitalInput))]
        [KnownType(typeof(InputDigitalEnum))]
        public sealed class DigitalInput
        {
            /// <summary>
            /// This holds the raw value. Inversion happens only when Value is read, so the stored
            /// value is never changed by it.
            /// </summary>
            [DataMember(Name = "Value")]
            private int _value;

            /// <summary>
            /// Instantiate this GPIO digital input object.
            /// </summary>
            public DigitalInput(int channel, List<InputDigitalEnum> types, DateTime? when, bool inverted)
            {
                this.Channel = channel;
                this.Types = types;
                this.When = when ?? DateTime.UtcNow;
                // Inverted is fixed at construction and changes how Value reads from then on.
                this.Inverted = inverted;
            }
            /// <summary>
            /// Device channel.
            /// </summary>
            [DataMember]
            public int Channel { get; private set; }
            /// <summary>
            /// The current value of this input.
            /// </summary>
            public int Value
            {
                get
                {
                    if (Inverted)
                    {
                        // When inverted, any raw value of 0 or below reads as 1, and anything
                        // above 0 reads as 0. For example, raw 0 reads 1, raw 1 reads 0, and raw 5
                        // reads 0.
                        return _value <= 0 ? 1 : 0;
                    }
                    return _value;
                }
                set
                {
                    _value = value;
                }
            }
            /// <summary>
            /// Inversion status of this input.
            /// </summary>
            [DataMember]
            public bool Inverted { get; private set; }
            /// <summary>
            /// The signals associated with this input.
            /// </summary>
            [DataMember]
            public List<InputDigitalEnum> Types { get; private set; }
            /// <summary>
            /// The time associated with the creation of this object.
            /// </summary>
            [DataMember]
            public DateTime When { get; private set; }
        }
    }
}
