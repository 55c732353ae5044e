/*
 * Groups a controller's microscope list, its Guid string, an enabled flag and its behavior bounds
 * for XML serialization; both lists start empty on construction, so a new object can be enumerated
 * at once.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace BioAssemblyBot.Core.Calibration
{
    [Serializable]
    public sealed class MicroscopeControllerCalibration
    {
        public List<Microscope> Microscopes { get; set; } = new List<Microscope>();

        [XmlAttribute]
        public String Guid { get; set; }

        [XmlAttribute]
        public Boolean IsEnabled { get; set; }

        public List<BehaviorBoundCalibration> BehaviorBounds { get; set; }
            = new List<BehaviorBoundCalibration>();
    }
}
