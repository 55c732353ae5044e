/*
 * Hardware and layout categories, each serializable by data contract and by XML under its member
 * name, with a Description text that Utilities.DescriptionAttr returns, so Device.Microcontroller
 * reads "microcontroller".
 */
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace BioAssemblyBot.Core
{
    [DataContract]
    public enum Device
    {
        [EnumMember]
        [XmlEnum(nameof(RobotController)), Description("robot controller")]
        RobotController,

        [EnumMember]
        [XmlEnum(nameof(Dispenser)), Description("dispenser")]
        Dispenser,

        [EnumMember]
        [XmlEnum(nameof(Microcontroller)), Description("microcontroller")]
        Microcontroller,

        [EnumMember]
        [XmlEnum(nameof(BioAssemblyBotGeneral)), Description("BioAssemblyBot")]
        BioAssemblyBotGeneral,

        [EnumMember]
        [XmlEnum(nameof(DualCameraToolSensor)), Description("dual camera tool sensor")]
        DualCameraToolSensor,

        /// <summary>
        /// An XmlEnum with no name keeps the member name, BayToolLayout, in XML.
        /// </summary>
        [EnumMember]
        [XmlEnum, Description("tools in bays")]
        BayToolLayout
    }
}
