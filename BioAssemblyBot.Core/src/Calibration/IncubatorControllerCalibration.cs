using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace BioAssemblyBot.Core.Calibration
{
    /// <summary>
    /// This class is the configuration for the IncubationController, which expects
    /// that there are three adressable devices the G8, two M8s.
    /// </summary>
    [Serializable]
    public sealed class IncubatorControllerCalibration
    {
        /// <summary>
        /// The lists start empty so that a file that leaves them out never gives null collections.
        /// </summary>
        public IncubatorControllerCalibration()
        {
            Incubators = new List<Incubator>();
            BehaviorBounds = new List<BehaviorBoundCalibration>();
        }

        [XmlAttribute]
        public string Guid { get; set; }
        [XmlAttribute]
        public bool IsEnabled { get; set; }

        public List<Incubator> Incubators { get; set; }

        public List<BehaviorBoundCalibration> BehaviorBounds { get; set; }
    }
}
