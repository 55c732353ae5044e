/*
 * Reports a 16-bit reading from one analog input, identified by InputAnalogEnum and timestamped
 * through the base class. It is serializable as a data contract, and both values stay settable
 * after construction.
 */
using BioAssemblyBot.Core.Calibration.Gpio;
using System;
using System.Runtime.Serialization;

namespace BioAssemblyBot.Core.Microcontroller
{
    [DataContract]
    public class MicrocontrollerInputAnalogEventArgs : MicrocontrollerStatusUpdateEventArgs
    {

        public MicrocontrollerInputAnalogEventArgs(DateTime when, ushort signal, InputAnalogEnum inputEnum) : base(when)
        {
            Signal = signal;
            InputAnalogEnum = inputEnum;
        }

        [DataMember]
        public InputAnalogEnum InputAnalogEnum { get; set; }

        [DataMember]
        public ushort Signal { get; set; }
    }
}
