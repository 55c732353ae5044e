using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace BioAssemblyBot.Core.Calibration
{
    /// <summary>
    /// This class adapts the imager control Ethernet wrapper,
    /// this exposes the host/port enum number and the friendly name.
    /// 
    /// Another related class is the ImageAnalysisResult, to adapt the image
    /// to the data analysis from the visioning software.
    /// </summary>
    [Serializable]
    public sealed class ImagerControllerCalibration
    {
        /// <summary>
        /// The lists start empty so that a file that leaves them out still gives usable, non-null
        /// collections.
        /// </summary>
        public ImagerControllerCalibration()
        {
            Imagers = new List<Imager>();
            BehaviorBounds = new List<BehaviorBoundCalibration>();
        }

        [XmlAttribute]
        public string Guid { get; set; }
        [XmlAttribute]
        public bool IsEnabled { get; set; }

        /// <summary>
        /// These defaults point at the local machine. Port is a string, so its value is not checked
        /// here.
        /// </summary>
        [XmlAttribute]
        public string Host { get; set; } = "127.0.0.1";
        [XmlAttribute]
        public string Port { get; set; } = "12002";

        public List<Imager> Imagers { get; set; }

        public List<BehaviorBoundCalibration> BehaviorBounds { get; set; }
    }
}
