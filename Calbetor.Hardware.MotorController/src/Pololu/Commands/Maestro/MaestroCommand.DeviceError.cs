using System;

namespace Calbetor.Hardware.MotorController.Devices.Pololu.Commands.Maestro
{
    public abstract partial class MaestroCommand
    {
        /// <summary>
        /// Handles a device error raised for this command; subclasses that expect errors must
        /// override it.
        /// </summary>
        /// <param name="sender">Who sent this event</param>
        /// <param name="eventArgs">Event args</param>
        protected virtual void HandleDeviceError(object sender, bool eventArgs)
        {
            throw new NotSupportedException();
        }
    }
}
