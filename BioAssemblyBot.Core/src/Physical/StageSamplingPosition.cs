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

        /// <summary>
        /// The position's number in the sampling table (the stage search starts at 1).
        /// </summary>
        [XmlAttribute]
        public int Number { get; set; }

        /// <summary>
        /// The storage bay the sampled stage is configured as.
        /// </summary>
        [XmlAttribute]
        public int StorageBayNumber { get; set; }
    }
}
