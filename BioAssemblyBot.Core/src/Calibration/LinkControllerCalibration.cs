/*
 * Connection settings for a link controller service: a name, a host, a port kept as a string, an
 * identifier and an enabled flag. All are written as XML attributes, with defaults for the name,
 * host and port.
 */
namespace BioAssemblyBot.Core.Calibration
{
    using log4net;

    using System;
    using System.Xml.Serialization;

    [Serializable]
    public sealed class LinkControllerCalibration
    {
        [XmlAttribute]
        public string Name { get; set; } = "SPEAC Server";

        [XmlAttribute]
        public string Host { get; set; } = "localhost";

        [XmlAttribute]
        public string Port { get; set; } = "5000";

        public LinkControllerCalibration()
        {
        }

        [XmlAttribute]
        public string Guid { get; set; }

        /// <summary>
        /// Gets a value indicating whether or not the connection is enabled.
        /// </summary>
        [XmlAttribute]
        public bool IsEnabled { get; set; }
    }
}
