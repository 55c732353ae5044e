/*
 * Maps robot digital inputs and outputs, named by enum values, to channel numbers. The calibration
 * keeps one list of such pairs for inputs and one for outputs. XML serialization writes each enum
 * and channel as attributes.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace BioAssemblyBot.Core.Calibration.RobotCalibration
{
    [Serializable]
    public sealed class RobotChannelCalibration
    {
        public RobotChannelCalibration()
        {
            // 24 and 16 are only starting capacities; both lists begin empty and grow past those
            // sizes if more channels are added.
            RobotInputDigitalChannels = new List<RobotInputDigitalChannel>(24);
            RobotOutputDigitalChannels = new List<RobotOutputDigitalChannel>(16);
        }

        public List<RobotInputDigitalChannel> RobotInputDigitalChannels { get; set; }

        public List<RobotOutputDigitalChannel> RobotOutputDigitalChannels { get; set; }
    }

    public sealed class RobotInputDigitalChannel
    {
        public RobotInputDigitalChannel()
        {
        }

        /// <summary>
        /// Parameterless constructors sit beside these two-argument ones so XmlSerializer can
        /// create the objects when reading.
        /// </summary>
        public RobotInputDigitalChannel(RobotInputDigitalEnum inputDigitalEnum, Int32 channel)
        {
            InputDigitalEnum = inputDigitalEnum;
            Channel = channel;
        }

        [XmlAttribute]
        public RobotInputDigitalEnum InputDigitalEnum { get; set; }

        [XmlAttribute]
        public Int32 Channel { get; set; }
    }

    public sealed class RobotOutputDigitalChannel
    {
        public RobotOutputDigitalChannel()
        {
        }

        public RobotOutputDigitalChannel(RobotOutputDigitalEnum outputDigitalEnum, Int32 channel)
        {
            OutputDigitalEnum = outputDigitalEnum;
            Channel = channel;
        }

        [XmlAttribute]
        public RobotOutputDigitalEnum OutputDigitalEnum { get; set; }

        [XmlAttribute]
        public Int32 Channel { get; set; }

        /// <summary>
        /// No initializer or static constructor assigns this, so it holds null. Being static, it
        /// takes no part in instance serialization.
        /// </summary>
        [NonSerialized] [XmlIgnore]
        public static readonly RobotOutputDigitalChannel Unavailable;
    }
}
