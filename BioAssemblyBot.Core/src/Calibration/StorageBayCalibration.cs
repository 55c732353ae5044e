/*
 * Holds the storage bay calibration that XmlSerializer reads and writes. The scalar settings are
 * stored as XML attributes, and the Bays array becomes a child element. The constructor gives each
 * new instance a fresh Id and an empty Bays array, so code that reads Bays on a newly built object
 * gets zero entries rather than null. The property initializers supply the values used when a file
 * omits an attribute.
 */
using BioAssemblyBot.Core.Physical;
using System;
using System.Xml.Serialization;

namespace BioAssemblyBot.Core.Calibration
{
    [Serializable]
    public class StorageBayCalibration
    {
        public StorageBayCalibration()
        {
            // XmlSerializer runs this constructor before it sets properties, so a file that
            // carries an Id attribute replaces this generated value.
            Id = Guid.NewGuid();
            Bays = new StorageBay[] { };
        }

        [XmlAttribute]
        public bool IsCalibrated { get; set; } = false;

        [XmlAttribute]
        public float TallestToolHeightAboveElectricalConnector { get; set; } = 92.14f;

        [XmlAttribute]
        public float TallestToolHeightBelowElectricalConnector { get; set; } = 205.516f;

        [XmlAttribute]
        public Guid Id { get; set; }

        [XmlAttribute]
        public double HighSpeed { get; set; }

        [XmlAttribute]
        public double HighAcceleration { get; set; }

        [XmlAttribute]
        public double LowSpeed { get; set; }

        [XmlAttribute]
        public double LowAcceleration { get; set; }

        [XmlAttribute]
        public double RetrieveApproachDistanceAbove { get; set; }

        [XmlAttribute]
        public double DistanceOutside { get; set; }

        [XmlAttribute]
        public double AmbientToolApproachDepartVerticalDistance { get; set; }

        [XmlAttribute]
        public double DisplacementSensorApproachDepartVerticalDistance { get; set; }

        [XmlAttribute]
        public double CoolingToolApproachDepartVerticalDistance { get; set; }

        [XmlAttribute]
        public double HeatingToolApproachDepartVerticalDistance { get; set; }

        [XmlAttribute]
        public bool TSlotConnectors { get; set; } = false;

        [XmlAttribute]
        public bool UseHighPowerInCollisionZone { get; set; } = false;

        public StorageBay[] Bays { get; set; }

        /// <summary>
        /// Storage bays may be used for tool moves; a file without the attribute keeps them enabled.
        /// </summary>
        [XmlAttribute]
        public bool IsEnabled { get; set; } = true;
    }
}
