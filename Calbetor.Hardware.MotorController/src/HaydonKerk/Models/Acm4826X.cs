/*
 * Drives a device over a serial port found through WMI by its USB vendor and product identifiers.
 * Initialize locates and opens the port. SendCommand writes a command's lines and, when the
 * command needs a reply, reads lines until the closing marker and hands them to the command's
 * parser. Shutdown sends an abort and closes the port. Opening, sending and closing all hold the
 * same lock, so calls from different threads take turns on the port. SendCommand throws unless
 * Initialize has opened the port first.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Threading;
using Calbetor.Hardware.MotorController.Devices.HaydonKerk.Commands;
using Calbetor.Hardware.PlugAndPlay;
using log4net;

namespace Calbetor.Hardware.MotorController.Devices.HaydonKerk.Models
{
    public sealed class Acm4826X
    {
        public const int PageLength = 1024;
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The port is null until ConnectUsbDevice succeeds and is set back to null by Shutdown.
        /// </summary>
        private SerialPort _port;

        public string DeviceVendorId { get; }

        public string DeviceProductId { get; }

        /// <summary>
        /// Milliseconds. The value is copied into the port's read and write timeouts only when the
        /// port is opened, so changing it later does not affect an open port.
        /// </summary>
        public int CommandTimeout { get; set; } = 1000;

        /// <summary>
        /// Milliseconds to sleep after each line written. Example: a twelve-line program definition
        /// takes at least 600 ms to send at the default.
        /// </summary>
        public int SendDelay { get; set; } = 50;

        private readonly object _portLock = new object();

        public Acm4826X(string usbDeviceVendorId, string usbDeviceProductId)
        {
            this.DeviceVendorId = usbDeviceVendorId;
            this.DeviceProductId = usbDeviceProductId;
        }

        public void Initialize()
        {
            ConnectUsbDevice();
        }

        public void Shutdown()
        {
            try
            {
                lock (_portLock)
                {
                    // Returns quietly if the port was never opened or is already closed, so
                    // Shutdown can be called more than once.
                    if (_port?.IsOpen != true) { return; }

                    // kill any pending commands
                    SendCommand<IdeaVoidResponse>(new IdeaCommandAbort());

                    _port.Close();
                    _port = null;
                }
            }
            catch (Exception ex)
            {
                // Any failure here, including a failed abort write, is logged rather than thrown.
                // In that case the port may be left open.
                _log.Error("Failed to shut down device.", ex);
            }
        }

        private SerialPort OpenSerialPort(string portName)
        {
            // 57600 baud with no flow control.
            var port = new SerialPort(portName, 57600)
            {
                Handshake = Handshake.None
            };

            port.ErrorReceived += OnSerialPortErrorReceived;
            // With CR as the line separator, WriteLine ends every command line with CR, and
            // ReadLine splits replies on CR and drops it.
            port.NewLine = "\r";

            port.WriteTimeout = CommandTimeout;
            port.ReadTimeout = CommandTimeout;
            port.Open();

            return port;
        }

        private static void OnSerialPortErrorReceived(object sender, SerialErrorReceivedEventArgs serialErrorReceivedEventArgs)
        {
            _log.Error($"Serial port error received: {serialErrorReceivedEventArgs.EventType}");
        }

        private void ConnectUsbDevice()
        {
            lock (_portLock)
            {
                // Already open means nothing to do, so repeated Initialize calls are harmless.
                if (_port != null && _port.IsOpen)
                    return;

                var portName = FindPort(this.DeviceVendorId, this.DeviceProductId);
                if (string.IsNullOrWhiteSpace(portName))
                {
                    // An empty result from FindPort means no matching device, and this throws.
                    throw new Exception("Could not find COM port for device.");
                }

                _port = OpenSerialPort(portName);
            }
        }

        public T SendCommand<T>(IdeaCommand command)
        {
            lock (_portLock)
            {
                // Checked inside the lock so Shutdown cannot close the port between this check and
                // the writes.
                if (_port?.IsOpen != true) { throw new Exception("The port is not open."); }

                foreach (var line in command.Command)
                {
                    _log.Debug("Sending: " + line);
                    _port.WriteLine(line);
                    Thread.Sleep(SendDelay);
                }
                // Commands that need no reply return default(T), for example null for a reference
                // type.
                if (!command.RequiresResponse) { return default(T); }

                _log.Debug("Reading response to command: " + command.Symbol);
                var result = string.Empty;
                try
                {
                    string line;
                    // ReadLine strips the CR, so it is added back to match the parsers' patterns.
                    // Example for "k": the lines "`k3" and "`k#" build "`k3\r`k#\r".
                    do
                    {
                        line = _port.ReadLine();
                        result += line + "\r";
                    } while (line != "`" + command.Symbol + "#");

                    _log.Debug("Full response: " + result);
                }
                catch (Exception ex)
                {
                    throw new Exception("Failed to read response from device.", ex);
                }

                // The cast requires the command to derive from IdeaCommand<T> with the same T.
                // Otherwise it throws InvalidCastException.
                return ((IdeaCommand<T>)command).ParseResponse(result);
            }
        }

        private static string FindPort(string configuredVendorId, string configuredProductId)
        {
            // The query returns Plug and Play entities whose display name contains "(COM" followed
            // by a digit.
            using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity WHERE Name LIKE '%(COM[0-9]%'"))
            {
                foreach (var managementObj in searcher.Get().Cast<ManagementBaseObject>().ToList())
                {
                    var comPort = ManagementObjectHelper.GetComPortName(managementObj);
                    if (string.IsNullOrEmpty(comPort)) { continue; }

                    var haveHardwareIds = ManagementObjectHelper.GetHardwareIdentifiers(managementObj, out var vendorId, out var productId, out _);

                    // The first entity whose identifiers both match wins, so the search order
                    // decides which port is used when several devices match.
                    if (haveHardwareIds
                        && vendorId == configuredVendorId
                        && productId == configuredProductId)
                    {
                        return comPort;
                    }
                }

                // No match returns an empty string rather than null.
                return string.Empty;
            }
        }
    }
}
