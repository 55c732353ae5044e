/*
 * Event arguments carrying one IBABMessage in the public Cmd field, set by the constructor.
 */
using System;

namespace BioAssemblyBot.Core.Microcontroller
{
    public class BABMessageEventArgs : EventArgs
    {

        public IBABMessage Cmd;

        public BABMessageEventArgs(IBABMessage cmd)
        {
            this.Cmd = cmd;
        }

    }
}
