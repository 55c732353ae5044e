/*
 * Carries a device reply string together with the command it answers, so HandleResponse
 * implementations can parse Response for that command.
 */
using System;

namespace Calbetor.Hardware.MotorController.Devices.Zaber.Commands
{
    public sealed class ZaberReturnValueEventArgs : EventArgs
    {
        public string Response { get; }
        public ZaberCommand Command { get; }

        public ZaberReturnValueEventArgs(ZaberCommand command, string response)
        {
            Command = command;
            Response = response;
        }
    }
}
