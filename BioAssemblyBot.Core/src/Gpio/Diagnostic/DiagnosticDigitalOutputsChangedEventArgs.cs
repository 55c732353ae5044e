using BioAssemblyBot.Core.Calibration.Gpio;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BioAssemblyBot.Core.Gpio.Diagnostic
{
    /// <summary>
    /// Data arguments for the DiagnosticGpioDigitalOutputs event.
    /// </summary>
    [Serializable]
    [DataContract]
    [KnownType(typeof(DiagnosticDigitalOutputsChangedEventArgs))]
    public sealed class DiagnosticDigitalOutputsChangedEventArgs
    {
        /// <summary>
        /// Instantiate this GPIO object.
        /// </summary>
        public DiagnosticDigitalOutputsChangedEventArgs()
        {
            // The list starts empty so ValuesAsULong returns 0 until outputs are added.
            Outputs = new List<DigitalOutput>();
        }

        /// <summary>
        /// Digital output values.
        /// </summary>
        [DataMember]
        public List<DigitalOutput> Outputs { get; set; }

        /// <summary>
        /// Get the digital output values as an unsigned 64-bit int.
        /// </summary>
        public ulong ValuesAsULong
        {
            get
            {
                var count = Outputs.Count;
                // A ulong has only 64 bit positions, so a 65th output could not be placed.
                if (count > 64)
                {
                    throw new Exception($"{count} outputs exceeds the capacity of a 64 bit int");
                }
                ulong result = 0;
                for (var i = 0; i < count; i++)
                {
                    // List position, not Channel, picks the bit: Outputs[i] lands on bit i. Values
                    // 0, 1, 1 give 0 + 2 + 4 = 6.
                    result += (ulong)Outputs[i].Value << i;
                }
                return result;
            }
        }

        /// <summary>
        /// Describes the properties of a single digital output.
        /// </summary>
        [Serializable]
        [DataContract]
        [KnownType(typeof(DigitalOutput))]
        [KnownType(typeof(OutputDigitalEnum))]
        public sealed class DigitalOutput
        {
            /// <summary>
            /// Instantiate this GPIO digital output object.
            /// </summary>
            public DigitalOutput(int channel, List<OutputDigitalEnum> types, DateTime? when)
            {
                // Channel and Types can only be set here. Value stays at 0 until a caller assigns
                // it.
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
            /// The current value of this output.
            /// </summary>
            [DataMember]
            public int Value { get; set; }
            /// <summary>
            /// The signals associated with thisoutput.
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
