/*
 * A digital input entry that stores its pin as a bit mask, with an invert flag and owning device,
 * for XML calibration files.
 */
using BioAssemblyBot.Core.Gpio;
using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace BioAssemblyBot.Core.Calibration.Gpio
{
    /// <summary>
    /// Channel of an digital input to the enum
    /// </summary>
    public sealed class InputDigitalChannel
    {
        private bool invert;
        private InputDigitalEnum inputDigitalEnum;
        private int bitFieldValue;
        private string deviceIdentifier;

        public InputDigitalChannel()
        {
            // Entries without a DeviceIdentifier attribute keep this microcontroller default after
            // deserialization.
            DeviceIdentifier = GpioManager.MicrocontrollerDeviceName;
        }

        [XmlAttribute]
        public InputDigitalEnum InputDigitalEnum
        {
            get => inputDigitalEnum;
            set => inputDigitalEnum = value;
        }

        /// <summary>
        /// Expected to hold one set bit; HasFlag ANDs it with the raw input word.
        /// </summary>
        [XmlAttribute]
        public int BitFieldValue
        {
            get => bitFieldValue;
            set => bitFieldValue = value;
        }

        [XmlIgnore]
        public int Channel
        {
            get => (int)Math.Log(BitFieldValue, 2);
        }

        [XmlAttribute]
        [DefaultValue(false)]
        public bool Invert
        {
            get => invert;
            set => invert = value;
        }

        [XmlAttribute]
        public string DeviceIdentifier
        {
            get => deviceIdentifier;
            set => deviceIdentifier = value;
        }
    }
}
