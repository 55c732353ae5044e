using System.Text.RegularExpressions;

namespace Calbetor.Hardware.PlugAndPlay
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Management;
    using log4net;

    /// <summary>
    /// Parses Plug and Play properties from Win32_PnPEntity objects.
    /// </summary>
    /// <remarks>
    /// http://support.microsoft.com/kb/253874
    /// http://msdn.microsoft.com/en-us/library/aa394152(v=vs.85).aspx
    /// http://msdn.microsoft.com/en-us/library/aa394353(v=vs.85).aspx
    /// http://msdn.microsoft.com/en-us/library/windows/desktop/aa394586(v=vs.85).aspx
    /// http://msdn.microsoft.com/en-us/library/windows/desktop/aa394470(v=vs.85).aspx
    /// 
    /// Example Device ID:  FTDIBUS\VID_0403+PID_6001+A7017WPKA\0000
    /// Meaning, FTDI USB Serial Port being identified by its Vendor (VID_0403), Product (PID_6001) and Serial Number ( A7017WPKA )
    /// 
    /// Example PNP Device ID:  USB\VID_0403&PID_6001\A7017WPKA
    /// See http://en.wikipedia.org/wiki/USB_hardware for list of USB Vendor IDs
    /// A particular USB Device will then be uniquely identified by its Vendor ID, Product ID and possibly Serial Number
    /// </remarks>
    public static class ManagementObjectHelper
    {
        /// <summary>
        /// Either of these two properties may hold the VID/PID text; both are checked.
        /// </summary>
        private const string DeviceIdPropertyName = "DeviceID";
        private const string PnpDeviceIdPropertyName = "PNPDeviceID";
        private const string CaptionPropertyName = "Caption";

        private static readonly ILog Log = LogManager.GetLogger(typeof(ManagementObjectHelper));

        /// <summary>
        /// The regular expression that tells us if this is a device, and provides the vendor id.
        /// </summary>
        private static readonly Regex DeviceIdVendorIdRegex = new Regex(@"VID_(?<VendorID>[A-F0-9]+)", RegexOptions.Compiled);

        /// <summary>
        /// The regular expression that tells us if this is a device, and provides the device id.
        /// </summary>
        private static readonly Regex DeviceIdProductIdRegex = new Regex(@"PID_(?<ProductID>[A-F0-9]+)", RegexOptions.Compiled);

        /// <summary>
        /// The regular expression that tells us if this is a device, and provides the multiple interface id.
        /// </summary>
        private static readonly Regex DeviceIdMultipleInterfaceIdRegex = new Regex(@"MI_(?<MultipleInterfaceID>[A-F0-9]+)", RegexOptions.Compiled);

        /// <summary>
        /// The regular expression that allows us to handle the caption and parse out the com port name.
        /// </summary>
        /// <remarks>
        /// This regex is needed because COM20+ need the "\\.\COM20" syntax in order to be opened, but are then
        /// reported as "COM20" ... which is no good when trying to re-open the port because it wants the same
        /// string back that is was initialized with.
        /// </remarks>
        private static readonly Regex ComRegex = new Regex(@"\((?<ComPortDescription>COM\d+)\)", RegexOptions.Compiled);

        /// <summary>
        /// The regular expression that allows us to parse COM# to get just the comport number.
        /// </summary>
        private static readonly Regex ComJustNumberRegex = new Regex(@"COM(?<ComPortNumber>\d+)", RegexOptions.Compiled);

        /// <summary>
        /// Given a device, try to parse out its vendor and product ids.
        /// </summary>
        /// <param name="deviceObj">A management object with DeviceID or PNPDeviceID properties.</param>
        /// <param name="vendorId">The device's vendor ID.</param>
        /// <param name="productId">The device's product ID.</param>
        /// <returns>True, if the device has a vendor and a product id.</returns>
        [Obsolete("Use GetHardwareIdentifiers instead.  This method is obsoleted and will eventually be removed.")]
        public static bool GetVendorAndProductId(ManagementBaseObject deviceObj, out string vendorId, out string productId)
        {
            return GetHardwareIdentifiers(deviceObj, out vendorId, out productId, out _);
        }

        /// <summary>
        /// Given a device, try to parse out its vendor, product and multiple interface ids.
        /// </summary>
        /// <param name="deviceObj">A management object with DeviceID or PNPDeviceID properties.</param>
        /// <param name="vendorId">The device's vendor ID.</param>
        /// <param name="productId">The device's product ID.</param>
        /// <param name="multipleInterfaceId">The device's multiple interface identifier.</param>
        /// <returns>True, if the device has a vendor and a product id.</returns>
        public static bool GetHardwareIdentifiers(this ManagementBaseObject deviceObj, out string vendorId, out string productId, out string multipleInterfaceId)
        {
            // Outputs start empty so a false result never leaves them unassigned.
            vendorId = string.Empty;
            productId = string.Empty;
            multipleInterfaceId = string.Empty;

            // The first DeviceID or PNPDeviceID that yields both a VID and a PID wins; later
            // properties are not looked at.
            foreach (PropertyData prop in deviceObj.Properties)
            {
                if (prop.Name == DeviceIdPropertyName || prop.Name == PnpDeviceIdPropertyName)
                {
                    if (prop.Value is string value)
                    {
                        // look for the VID
                        Match m = DeviceIdVendorIdRegex.Match(value);
                        if (m.Success)
                        {
                            // just because it found VID, doesn't mean this is a USB device
                            // look for the PID
                            Match m2 = DeviceIdProductIdRegex.Match(value);
                            // A VID alone is not enough; without a PID this property is skipped
                            // and the search goes on.
                            if (m2.Success)
                            {
                                vendorId = m.Groups["VendorID"].Value;
                                productId = m2.Groups["ProductID"].Value;

                                // Check to see if this device has a multiple interface ID (optional) and set it
                                // if it exists.
                                Match m3 = DeviceIdMultipleInterfaceIdRegex.Match(value);
                                // MI_ is optional; when absent the interface id stays empty and
                                // the result is still true.
                                if (m3.Success)
                                {
                                    multipleInterfaceId = m3.Groups["MultipleInterfaceID"].Value;
                                }

                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Given a device, parse out its com port name.
        /// </summary>
        /// <param name="port">A management object to search for COM port info.</param>
        /// <returns>The name of the com port (might be null-ish if insufficient data about port available). </returns>
        public static string GetComPortName(this ManagementBaseObject port)
        {
            // Only the Caption property is read, e.g. "USB Serial Port (COM88)" gives "COM88".
            foreach (PropertyData prop in port.Properties)
            {
                // Use the friendly name i.e. "USB Serial Port (COM88)".
                if (prop.Name == CaptionPropertyName && prop.Value is string)
                {
                    Match m = ComRegex.Match(prop.Value.ToString());
                    if (m.Success && !string.IsNullOrEmpty(m.Groups["ComPortDescription"].Value))
                    {
                        return m.Groups["ComPortDescription"].Value;
                    }
                }
            }

            // Empty, not null, when no caption holds a "(COMn)" part; callers test with
            // IsNullOrEmpty.
            return string.Empty;
        }

        /// <summary>
        /// Given a ComPortName (like COM7), return the ID (7)
        /// </summary>
        public static int GetComPortId(this string comPortName)
        {
            // Matches the first "COM" followed by digits anywhere in the name, so "\\.\COM20"
            // gives 20.
            Match m = ComJustNumberRegex.Match(comPortName);
            if (!m.Success || string.IsNullOrEmpty(m.Groups["ComPortNumber"].Value)
                || !int.TryParse(m.Groups["ComPortNumber"].Value, out int comportId))
            {
                // Also thrown when the digits are too long to fit in an int.
                throw new NotSupportedException($"Cannot determine COM port number, was given name {comPortName}");
            }

            return comportId;
        }

        /// <summary>
        /// Search for the COM ports of the device specified by details.
        /// </summary>
        /// <param name="vendorId">Required - VendorID parsed from Plug And Play.</param>
        /// <param name="productId">Optional  -for USB devices, productId is needed besides just VendorID.</param>
        /// <param name="interfaceId">Optional - multiple interface ID parsed from Plug And Play.</param>
        public static List<string> FindProduct(string vendorId, string productId = null, string interfaceId = null)
        {
            var results = new List<string>();

            // Found some useful information here: http://www.delphigroups.info/2/9/557989.html
            // That allowed me to search specifically for all Ports but when I do  GUID_DEVINTERFACE_COMPORT, it doesn't
            // work everywhere.  When using the query there, sometimes it leaves objects out.
            using (var deviceList = new ManagementObjectSearcher(
                "SELECT * FROM Win32_PnPEntity WHERE ClassGuid=\"{4d36e978-e325-11ce-bfc1-08002be10318}\""))
            {
                // The results are copied to a list before the loop so the searcher's collection is
                // walked only once.
                List<ManagementBaseObject> collectionItems = deviceList.Get().Cast<ManagementBaseObject>().ToList();

                foreach (ManagementBaseObject device in collectionItems)
                {
                    string comPortName = GetComPortName(device);

                    // Devices without a COM name or without both VID and PID are skipped.
                    if (!string.IsNullOrEmpty(comPortName) &&
                        GetHardwareIdentifiers(device, out string deviceVendorId, out string deviceProductId, out string deviceMultipleInterfaceId))
                    {
                        // If the productID is empty, then we just want to compare vendorID
                        if (string.IsNullOrEmpty(productId))
                        {
                            if (deviceVendorId != vendorId)
                                continue;
                        }
                        else if (string.IsNullOrEmpty(interfaceId))
                        {
                            if (deviceVendorId != vendorId ||
                                deviceProductId != productId)
                                continue;
                        }
                        else
                        {
                            if (deviceVendorId != vendorId ||
                                deviceProductId != productId ||
                                deviceMultipleInterfaceId != interfaceId)
                                continue;
                        }
                        
                        results.Add(comPortName);
                    }
                }
            }

            return results;
        }
    }
}
