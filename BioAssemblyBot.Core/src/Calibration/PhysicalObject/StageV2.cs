using System;
using System.Collections.Generic;
using BioAssemblyBot.Core.Calibration.RobotCalibration;
using BioAssemblyBot.Core.Physical;
using System.Xml.Serialization;
using CALBETOR.Core.Geometry;

namespace BioAssemblyBot.Core.Calibration.PhysicalObject
{
    [Serializable]
    public class StageV2
    {
        public const string DefaultName = "Primary";
        
        /// <summary>
        /// Defaults describe an unnamed stage: empty Id, the "Primary" name, an Unknown type and no
        /// bounds.
        /// </summary>
        public StageV2()
        {
            Id = Guid.Empty;
            Name = DefaultName;
            
            StageType = StageType.Unknown;
            
            // Bounds stays null until a file supplies it; readers must handle a stage with no
            // boundary.
            Bounds = null;
            // Starts empty so transition points can be added at once without a null check.
            TransitionPoints = new List<RobotTransitionPoint>();
        }
        
        [XmlAttribute]
        public Guid Id { get; set; }
        
        [XmlAttribute]
        public String Name { get; set; }
        
        [XmlAttribute]
        public StageType StageType { get; set; }

        /// <summary>
        /// The modular stage insert set this stage sits on; Guid.Empty when it has none.
        /// </summary>
        [XmlAttribute]
        public Guid ModularStageInsertSetId { get; set; }

        /// <summary>
        /// The unique name the server logs this stage under.
        /// </summary>
        [XmlAttribute]
        public string LoggerString { get; set; }

        /// <summary>
        /// Marks the system ground plane stage.
        /// </summary>
        [XmlAttribute]
        public bool IsGround { get; set; }

        /// <summary>
        /// A fitted modular stage, powered through the modular stage power output.
        /// </summary>
        [XmlAttribute]
        public bool Enabled { get; set; }
        
        /// <summary>
        /// All four corners default to accessible, so a file that omits these attributes allows
        /// every corner.
        /// </summary>
        [XmlAttribute]
        public bool FrontLeftCornerAccessible { get; set; } = true;
        
        [XmlAttribute]
        public bool FrontRightCornerAccessible { get; set; } = true;
        
        [XmlAttribute]
        public bool BackLeftCornerAccessible { get; set; } = true;
        
        [XmlAttribute]
        public bool BackRightCornerAccessible { get; set; } = true;

        [XmlElement]
        public CalibrationBoundary Bounds { get; set; }

        public List<RobotTransitionPoint> TransitionPoints { get; set; }

        [XmlAttribute]
        public int MotorIdentifier { get; set; }

        [XmlAttribute]
        public int StageLevel { get; set; }
        
        /// <summary>
        /// Empty rather than null, so the attribute can be written and read back without a null
        /// value.
        /// </summary>
        [XmlAttribute]
        public string MotorControllerCalbetorIdentifier { get; set; } = string.Empty;
        
        [XmlAttribute]
        public int MinimumTiltDuration { get; set; }
    }
}
