/*
 * XML-serializable pairing of an entry point type, written as an attribute, with a six-axis
 * position, written as a child element.
 */
using System;
using System.Xml.Serialization;
using CALBETOR.Core.Geometry;

namespace BioAssemblyBot.Core
{
    [Serializable]
    public sealed class EntryPoint
    {
        [XmlAttribute] public EntryPointType Type;
        [XmlElement] public SixAxisPoint Position;
    }
}
