namespace BioAssemblyBot.Core.Calibration.Lights
{
    using log4net;

    using System;
    using System.Xml.Serialization;

    [Serializable]
    public class LightsHardwareCalibration
    {
        /// <summary>
        /// Needed by the XML serializer. The flag defaults to false, so lights stay disallowed
        /// during temperature sensing unless enabled.
        /// </summary>
        public LightsHardwareCalibration()
        {
        }

        /// <summary>
        /// Gets or sets a value indicating whether lights may be enabled during light sensor temperature calibration mode
        /// </summary>
        [XmlAttribute]
        public bool AllowedOnDuringTemperatureSensing { get; set; }
    }
}
