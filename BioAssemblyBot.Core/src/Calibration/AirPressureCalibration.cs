/*
 * Holds two pressure values that are serialized as XML attributes, each defaulting to 60.0; the
 * empty public constructor lets XmlSerializer create the object.
 */
using System;
using System.Xml.Serialization;

namespace BioAssemblyBot.Core.Calibration
{
    [Serializable()]
    public class AirPressureCalibration
    {
        public AirPressureCalibration()
        {
        }

        /// <summary>
        /// XmlSerializer calls a setter only for attributes present in the XML, so this initializer
        /// supplies the value whenever the attribute is missing.
        /// </summary>
        private double _primaryPressure = 60.0;

        [XmlAttribute()]
        public double PrimaryPressure
        {
            get
            {
                return _primaryPressure;
            }
            set
            {
                _primaryPressure = value;
            }
        }

        private double _secondaryPressure = 60.0;

        [XmlAttribute()]
        public double SecondaryPressure
        {
            get
            {
                return _secondaryPressure;
            }
            set
            {
                _secondaryPressure = value;
            }
        }
    }
}
