using System;
using System.Xml.Serialization;

namespace BioAssemblyBot.Core.Calibration
{
    /// <summary>
    /// Limits of the robot's temperature tools that a material temperature is checked against.
    /// No value is known from the code: the lower bound is 0 °C until the calibration sets one.
    /// </summary>
    [Serializable]
    public sealed class RobotTemperatureCalibration
    {
        [XmlAttribute]
        public double TemperatureMinimum { get; set; } = 0;
    }
}
