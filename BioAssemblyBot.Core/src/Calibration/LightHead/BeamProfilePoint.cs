/*
 * One sample of a beam profile: a diameter and the irradiance measured there, both serialized as
 * XML attributes, with a parameterless constructor for the serializer.
 */
namespace BioAssemblyBot.Core.Calibration.LightHead
{

    using log4net;

    using System;
    using System.Xml.Serialization;

    [Serializable]
    public sealed class BeamProfilePoint
    {
        public BeamProfilePoint()
        {
        }

        public BeamProfilePoint(float diameter, float maximumIrradiance)
        {
            this.Diameter = diameter;
            this.MaximumIrradiance = maximumIrradiance;
        }

        [XmlAttribute]
        public float MaximumIrradiance { get; set; }

        [XmlAttribute]
        public float Diameter { get; set; }
    }
}
