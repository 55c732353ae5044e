using BioAssemblyBot.Core.Gpio;
using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace BioAssemblyBot.Core.Calibration.Gpio
{
    /// <summary>
    /// Channel of an digital output to the enum
    /// </summary>
    public sealed class OutputDigitalChannel
    {
        /// <summary>
        /// This is a named null that callers can compare against. It is never written to XML.
        /// </summary>
        [NonSerialized]
        [XmlIgnore]
        public static readonly OutputDigitalChannel Unavailable = null;

        private OutputDigitalEnum outputDigitalEnum;
        private int channel;
        private string deviceIdentifier;

        /// <summary>
        /// An entry without DeviceIdentifier belongs to the microcontroller device.
        /// </summary>
        public OutputDigitalChannel()
        {
            DeviceIdentifier = GpioManager.MicrocontrollerDeviceName;
        }

        [XmlAttribute]
        public OutputDigitalEnum OutputDigitalEnum
        {
            get => outputDigitalEnum;
            set => outputDigitalEnum = value;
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

        /// <summary>
        /// Name of the output on its device (e.g. "toolsensor.cameraA.power"); the tool-sensor camera matches on it.
        /// </summary>
        [XmlAttribute]
        [DefaultValue("")]
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Label shown for the output (e.g. "Tool Sensor Device Reset"); the camera service matches on it.
        /// </summary>
        [XmlAttribute]
        [DefaultValue("")]
        public string Label { get; set; } = string.Empty;

        /// <summary>
        /// What a dispenser uses the output for: the dispense valve, the tracking pulse, or the
        /// trigger of an active move.
        /// </summary>
        public enum CommandType
        {
            None,
            Dispense,
            TrackingPulse,
            ActiveMoveTrigger,
        }

        [XmlAttribute]
        public CommandType Type { get; set; }
    }
}
