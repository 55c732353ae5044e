/*
 * Pairs a storage bay Id with a Celsius correction. ThermocoupleTransducer.GetTemperature adds
 * OffsetCelsius to its reading when the bay identifier it is given equals Id.
 */
using BioAssemblyBot.Core.Calibration.Identification;
using System;
using System.Xml.Serialization;

namespace BioAssemblyBot.Core.Calibration.Temperature
{
    public class TemperatureStorageBayOffset
    {
        private Guid _Id;
        private float _OffsetCelsius;

        public TemperatureStorageBayOffset()
        {
        }

        /// <summary>
        /// An Id left at the default Guid matches a lookup only when the caller also passes
        /// Guid.Empty.
        /// </summary>
        [XmlAttribute]
        public Guid Id {
            get { return _Id; }
            set { _Id = value; }
        }

        [XmlAttribute]
        public float OffsetCelsius {
            get { return _OffsetCelsius; }
            set {
                _OffsetCelsius = value;
            }
        }
    }
}
