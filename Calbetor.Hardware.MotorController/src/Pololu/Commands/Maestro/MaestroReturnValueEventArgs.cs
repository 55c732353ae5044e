/*
 * Event data that pairs a sent command with the bytes received for it. Both are set once at
 * construction, and the list is held by reference, so later changes to it are visible here.
 */
using System;
using System.Collections.Generic;

namespace Calbetor.Hardware.MotorController.Devices.Pololu.Commands.Maestro
{
    public sealed class MaestroReturnValueEventArgs : EventArgs
    {
        public List<byte> Response { get; }

        public MaestroCommand Command { get; }

        public MaestroReturnValueEventArgs(MaestroCommand command, List<byte> response)
        {
            this.Command = command;
            this.Response = response;
        }
    }
}
