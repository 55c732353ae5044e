/*
 * Maps one analog output enum to a channel number on a named device, as XML attributes read by
 * GpioBaseCalibration's output lookups.
 */
using BioAssemblyBot.Core.Gpio;
using System.Xml.Serialization;

namespace BioAssemblyBot.Core.Calibration.Gpio
{
    /// <summary>
    /// Channel of an analog output to the enum
    /// </summary>
    public sealed class OutputAnalogChannel
    {
        private OutputAnalogEnum outputAnalogEnum;
        private int channel;
        private string deviceIdentifier;

        public OutputAnalogChannel()
        {
            // XML entries that omit DeviceIdentifier keep this microcontroller default.
            DeviceIdentifier = GpioManager.MicrocontrollerDeviceName;
        }

        [XmlAttribute]
        public OutputAnalogEnum OutputAnalogEnum
        {
            get => outputAnalogEnum;
            set => outputAnalogEnum = value;
        }

        [XmlAttribute]
        public int Channel
        {
            get => channel;
            set => channel = value;
        }

        [XmlAttribute]
        public string DeviceIdentifier
        {
            get => deviceIdentifier;
            set => deviceIdentifier = value;
        }
    }
}
