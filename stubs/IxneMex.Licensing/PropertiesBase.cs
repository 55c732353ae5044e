// Stand-in for IxneMex.General.PropertiesBase of the IxneMex licensing library (not served by any registry).
// Only the members part 017 calls. Keeps named, typed property nodes in properties.xml in the folder it is given.
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace IxneMex.General
{
    public class PropertiesBase
    {
        private readonly string _filePath;

        private readonly XDocument _document;

        public PropertiesBase(string propertiesFilePath)
        {
            _filePath = Path.Combine(propertiesFilePath, "properties.xml");
            _document = File.Exists(_filePath) ? XDocument.Load(_filePath) : new XDocument(new XElement("properties"));
        }

        public string[] GetPropertyNames()
        {
            return _document.Root.Elements("property").Select(node => (string)node.Attribute("name")).ToArray();
        }

        protected void addPropertyNode(string name, string type, string value)
        {
            _document.Root.Add(new XElement("property", new XAttribute("name", name), new XAttribute("type", type), value));
            _document.Save(_filePath);
        }

        public string getProperty(string name)
        {
            return FindNode(name)?.Value;
        }

        public void setProperty(string name, string value)
        {
            var node = FindNode(name);
            if (node == null)
            {
                addPropertyNode(name, "String", value);
                return;
            }

            node.Value = value ?? string.Empty;
            _document.Save(_filePath);
        }

        private XElement FindNode(string name)
        {
            return _document.Root.Elements("property").FirstOrDefault(node => (string)node.Attribute("name") == name);
        }
    }
}
