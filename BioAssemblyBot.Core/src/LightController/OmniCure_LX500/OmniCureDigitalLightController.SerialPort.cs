using System;
using System.Configuration;
using System.IO;
using System.Linq;

namespace BioAssemblyBot.Core.LightController.OmniCure_LX500
{
    public sealed partial class OmniCureDigitalLightController
    {
        /// <summary>
        /// The app setting that names the controller's serial port (e.g. COM5 or /dev/ttyACM0).
        /// </summary>
        public const string SerialPortSettingName = "OmniCureLX500SerialPort";

        /// <summary>
        /// The serial port of the OmniCure controller: the port named in the app settings, else the
        /// USB serial device with VendorId/ProductId (Linux sysfs), else null.
        /// </summary>
        private string GetSerialPort()
        {
            var configured = ConfigurationManager.AppSettings[SerialPortSettingName];
            if (!string.IsNullOrEmpty(configured))
            {
                return configured;
            }

            const string ttyClass = "/sys/class/tty";
            if (!Directory.Exists(ttyClass))
            {
                return null;
            }

            foreach (var tty in Directory.GetDirectories(ttyClass).OrderBy(d => d))
            {
                // The tty's device is a USB interface; its parent folder holds the ids.
                var usbDevice = Path.Combine(tty, "device", "..");
                var vendor = Path.Combine(usbDevice, "idVendor");
                var product = Path.Combine(usbDevice, "idProduct");
                if (File.Exists(vendor) && File.Exists(product)
                    && string.Equals(File.ReadAllText(vendor).Trim(), VendorId, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(File.ReadAllText(product).Trim(), ProductId, StringComparison.OrdinalIgnoreCase))
                {
                    return "/dev/" + Path.GetFileName(tty);
                }
            }

            return null;
        }
    }
}
