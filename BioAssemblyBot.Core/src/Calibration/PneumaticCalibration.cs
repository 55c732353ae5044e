/*
 * Holds the engage and disengage delays as public fields written as XML attributes. The
 * constructor sets both to zero, and neither has a range check.
 */
using System;
using System.Xml.Serialization;

namespace BioAssemblyBot.Core.Calibration
{
    [Serializable]
    public class PneumaticCalibration
    {
        [XmlAttribute]
        public Int32 EngageDelayMs;
        
        [XmlAttribute]
        public Int32 DisengageDelayMs;

        public PneumaticCalibration()
        {
            EngageDelayMs   = 0;
            DisengageDelayMs = 0;
        }
    }
}
