/*
 * Reports the on/off state of one digital output at a given time. Unlike the analog input
 * arguments, both values are fixed by the constructor and read-only afterwards, and the class is
 * not marked as a data contract.
 */
using System;
using BioAssemblyBot.Core.Calibration.Gpio;

namespace BioAssemblyBot.Core.Microcontroller
{
    public class MicrocontrollerOutputDigitalEventArgs : MicrocontrollerStatusUpdateEventArgs
    {
        private readonly OutputDigitalEnum _outputDigitalEnum;

        private bool _signal;

        public MicrocontrollerOutputDigitalEventArgs(DateTime when, bool signal, OutputDigitalEnum digitalEnum) : base(when)
        {
            setSignal(signal);
            _outputDigitalEnum = digitalEnum;
        }

        public OutputDigitalEnum OutputDigitalEnum
        {
            get { return _outputDigitalEnum; }
        }

        public bool Signal
        {
            get { return _signal; }
        }

        private void setSignal(bool value)
        {
            _signal = value;
        }

    }
}
