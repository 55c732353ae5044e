using System.Collections.Generic;

namespace Calbetor.Hardware.Devices
{
    /// <summary>
    /// Define the required methods for Robotic Platform instruments controllers.
    /// </summary>
    public interface IDeviceController<T>
    {
        /// <summary>
        /// Returns whether the device list was reloaded.
        /// </summary>
        bool ReloadDevices();

        /// <summary>
        /// One caps object per device the controller holds.
        /// </summary>
        IEnumerable<T> GetCaps();
    }
}
