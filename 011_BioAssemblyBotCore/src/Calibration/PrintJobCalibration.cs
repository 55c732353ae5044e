using System;
using System.IO;
using System.Xml.Serialization;

namespace BioAssemblyBot.Core.Calibration
{
    [Serializable]
    public class PrintJobCalibration
    {
        /// <summary>
        /// Defaults to BioAssemblyBot\Cache\PrintJob under the machine-wide common application data
        /// folder. A path loaded from a file replaces it.
        /// </summary>
        public PrintJobCalibration()
        {
            PrintJobDirectory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "BioAssemblyBot",
                    "Cache",
                    "PrintJob");
        }
        
        [XmlAttribute]
        public String PrintJobDirectory { get; set; }

        /// <summary>
        /// This is a public field, not a property, but XmlSerializer still writes it as an
        /// attribute.
        /// </summary>
        [XmlAttribute]
        public bool PrintingAllowedOutsideStage = true;

        [XmlAttribute]
        public bool PersistMaterialChanges { get; set; } = true;
        
        /// <summary>
        /// Fixed values; XmlIgnore keeps them out of the file, so calibration can never change
        /// them.
        /// </summary>
        [XmlIgnore]
        public Double MaximumSpeed { get { return 35; } }
        
        [XmlIgnore]
        public Double MaximumAcceleration { get { return 800; } }
    }
}
