using System.Xml.Serialization;

namespace BioAssemblyBot.Core.Physical.ModularStage
{
    /// <summary>
    /// An insert location on a modular stage; transition points are grouped by its Key.
    /// </summary>
    public class ModularStageLocation
    {
        [XmlAttribute]
        public string Key { get; set; }
    }
}
