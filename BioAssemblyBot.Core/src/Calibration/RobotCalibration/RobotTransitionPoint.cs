using System;
using CALBETOR.Core.Geometry;
using System.Xml.Serialization;

namespace BioAssemblyBot.Core.Calibration.RobotCalibration
{
    [Serializable]
    public class RobotTransitionPoint
    {
        /// <summary>
        /// XmlSerializer needs a public parameterless constructor.
        /// </summary>
        public RobotTransitionPoint()
        {
        }

        /// <summary>
        /// Nullable, so a point without a sequence leaves it null; any ordering must handle null.
        /// </summary>
        public Int32? Sequence { get; set; }

        [XmlAttribute]
        public RobotMovementTypeEnum MovementType { get; set; }

        public SixAxisPoint SixAxisPoint { get; set; }

        /// <summary>
        /// On a modular stage, the insert location this point belongs to.
        /// </summary>
        public Physical.ModularStage.ModularStageLocation ModularStageLocation { get; set; }
    }
}
