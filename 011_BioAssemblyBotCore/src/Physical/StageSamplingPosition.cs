namespace BioAssemblyBot.Core.Physical
{
    using System;
    using CALBETOR.Core.Geometry;
    using System.Xml.Serialization;

    [Serializable]
    public class StageSamplingPosition
    {
        // Required by serializer
        public StageSamplingPosition()
        {
        }

        [XmlAttribute]
        public SamplingPositionLocation Location { get; set; }

        public SixAxisPoint Position { get; set; }
    }
}
