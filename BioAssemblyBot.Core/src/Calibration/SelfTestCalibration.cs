/*
 * Holds the start delay and the medium and fast speed and acceleration values for a servo
 * self-test. All are written as XML attributes and given defaults in the constructor.
 */
using System;
using System.Xml.Serialization;


namespace BioAssemblyBot.Core.Calibration
{
    [Serializable]
    public class SelfTestCalibration
    {
        public SelfTestCalibration()
        {
            // The defaults make fast exceed medium (1500 vs 1000 acceleration, 1000 vs 750 speed);
            // nothing enforces that order when values are loaded.
            ServoTestStartDelay = 15.0; 

            ServoTestMediumAcceleration = 1000.0;
            ServoTestFastAcceleration = 1500.0;

            ServoTestMediumSpeed = 750.0;
            ServoTestFastSpeed = 1000.0;
        }
        
        [XmlAttribute]
        public Double ServoTestStartDelay { get; set; }

        [XmlAttribute]
        public Double ServoTestMediumAcceleration { get; set; }

        [XmlAttribute]
        public Double ServoTestFastAcceleration { get; set; }

        [XmlAttribute]
        public Double ServoTestMediumSpeed { get; set; }

        [XmlAttribute]
        public Double ServoTestFastSpeed { get; set; }
    }
}
