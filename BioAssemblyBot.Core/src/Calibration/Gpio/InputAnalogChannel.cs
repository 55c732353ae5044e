/*
 * Maps one analog input enum to a channel number on a named device, as XML attributes that
 * GpioBaseCalibration searches.
 */
using BioAssemblyBot.Core.Gpio;
using System.Xml.Serialization;

namespace BioAssemblyBot.Core.Calibration.Gpio
{
    /// <summary>
    /// Channel of an analog input to the enum
    /// </summary>
    public sealed class InputAnalogChannel
    {
        private InputAnalogEnum inputAnalogEnum;
        private int channel;
        private string deviceIdentifier;

        public InputAnalogChannel()
        {
            // XmlSerializer runs this constructor and then sets only the attributes present, so an
            // entry without DeviceIdentifier stays on the microcontroller device.
            DeviceIdentifier = GpioManager.MicrocontrollerDeviceName;
        }

        [XmlAttribute]
        public InputAnalogEnum InputAnalogEnum
        {
            get => inputAnalogEnum;
            set => inputAnalogEnum = value;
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
