/*
 * Base for microcontroller status updates, carrying only their time; When is set once in the
 * constructor, and the class does not derive from EventArgs.
 */
using System;

namespace BioAssemblyBot.Core.Microcontroller
{
    public class MicrocontrollerStatusUpdateEventArgs
    {

        private DateTime _time;

        public MicrocontrollerStatusUpdateEventArgs(DateTime when)
        {
            setWhen(when);
        }

        public DateTime When
        {
            get { return _time; }
        }

        private void setWhen(DateTime value)
        {
            _time = value;
        }

    }
}
