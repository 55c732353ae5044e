/*
 * Converts between a device type plus numeric identifier and an eight-character string made of
 * "as", two lowercase hex type digits, then four uppercase hex identifier digits. Building and
 * then parsing gives back the same pair for identifiers 0 to 65535 and type values up to 0xFF.
 */
using System;
using System.Globalization;
using Calbetor.Hardware;

namespace Calbetor.Devices
{
    public static class CalbetorDeviceNameHelper
    {
        public static void BuildCALBETORDeviceIdentifier(DeviceTypes deviceType, int deviceIdentifier, out string calbetorDeviceIdentifier)
        {
            // Only values that fit in four hex digits are accepted, which keeps the fixed
            // eight-character layout that the parser slices by position.
            if (deviceIdentifier < 0 || deviceIdentifier > UInt16.MaxValue)
            {
                throw new ArgumentException($"Device identifier {deviceIdentifier} received for device type {deviceType} is invalid - [{0}-{UInt16.MaxValue}] is allowed.");
            }

            var deviceTypeHex = ((int)deviceType).ToString("X2").ToLower();
            var deviceIdHex = deviceIdentifier.ToString("X4");

            // Example: Pipette (4) with identifier 300 gives "as" + "04" + "012C" = "as04012C".
            calbetorDeviceIdentifier = $"as{deviceTypeHex}{deviceIdHex}";
        }

        public static void GetDeviceTypeAndIdentifier(string calbetorDeviceIdentifier, out DeviceTypes deviceType, out int deviceIdentifier)
        {

            // Only the length is checked here; the parser reads positions 2-3 and 4-7 and does not
            // inspect the first two characters.
            if (calbetorDeviceIdentifier.Length != 8)
            {
                throw new Exception($"Was expecting " + $@"asDDNNNN format, where DD is device type [00-FF] and NNNN is device identifier [0000-FFFF].  Got ({calbetorDeviceIdentifier})");
            }

            // The two type characters are read as hex, so "0a" gives 10.
            if(!Int32.TryParse(calbetorDeviceIdentifier.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var deviceTypeValue))
            {
                throw new Exception($"Unrecognized device type, got ({calbetorDeviceIdentifier.Substring(2, 2)}), was expecting [00-FF]");
            }
            // Any value from 0 to 255 is cast, so a number with no named DeviceTypes member still
            // gives an enum value.
            deviceType = (DeviceTypes)deviceTypeValue;

            // For "as04012C" this parses "012C" to 300.
            if(!Int32.TryParse(calbetorDeviceIdentifier.Substring(4, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out deviceIdentifier))
            {
                throw new Exception($"Unrecognized device identifier, got ({deviceIdentifier}), was expecting [0000-FFFF]");
            }

        }


    }

}
