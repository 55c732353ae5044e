/*
 * Pairs a crossover point type with a six-axis position, written to XML with Type as an attribute
 * and Position as an element.
 */
using System;
using System.Xml.Serialization;
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Physical; 
using log4net;

namespace BioAssemblyBot.Core
{
    [Serializable()]
    public sealed  class CrossoverPoint
    {
        [XmlAttribute]
        public CrossoverPointType Type;

        [XmlElement]
        public SixAxisPoint Position;

        public CrossoverPoint() { } //Needed for XML deserialization
    }
}
