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

        /// <summary>
        /// The least speed and acceleration the robot accepts (it refuses values below 0.1).
        /// </summary>
        [XmlIgnore]
        public Double MinimumSpeed { get { return 0.1; } }

        [XmlIgnore]
        public Double MinimumAcceleration { get { return 0.1; } }

        /// <summary>
        /// Limits of a material's start delay in ms. A delay is never negative; no upper bound is
        /// known, so none applies unless the calibration sets one.
        /// </summary>
        [XmlAttribute]
        public double MinimumMaterialStartDelay { get; set; } = 0;

        [XmlAttribute]
        public double MaximumMaterialStartDelay { get; set; } = double.MaxValue;
    }
}
