/*
 * Holds settings for a dual-tip tool: sampling points and rotations for the second tip, poses and
 * offsets used when rotating to it, tool orientations, and the bay indices that must be empty. All
 * values come from the constructor. DataContractSerializer does not call the constructor on read,
 * so a member absent from stored data ends up null rather than taking these values.
 */
using System.Xml.Serialization;
using System.Runtime.Serialization;
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Calibration.ToolSensor;
using BioAssemblyBot.Core.Calibration.AllMotionMechanicalDispenser;

#pragma warning disable CS1570 // XML comment has badly formed XML
namespace BioAssemblyBot.Core.Calibration
{
    [DataContract]
    public sealed class AmbientDualTipCalibration
    {
        public AmbientDualTipCalibration()
        {
            // An empty array rather than null, so code that enumerates the sampling points does
            // not have to check for null on a newly built object.
            SecondTipSamplingPoints = new ToolSensorSamplingPoint[] { };
            // Bays 0 through 4 must be empty by default.
            RequiredEmptyBayIndices = new[] { 0, 1, 2, 3, 4 };
            SecondTipMeasureToolOrientation = new PointUVW(-78.463, 25.498, 141.577);
            SecondTipXRotation = -15.0;
            SecondTipYRotation = 5.0;
            SecondTipToolOrientation = new PointUVW(0, 31.331, 34.12);
            // Three separate offsets, one for each pose reached while rotating to the second tip.
            OffsetRotatingToSecondTip = new Point3d(100f, -55f, -45f);
            OffsetRotatingToSecondTipSecondPose = new Point3d(0f, 50f, 5f);
            OffsetRotatingToSecondTipThirdPose = new Point3d(17f, 0f, -12f);
            PrintingToolOrientation = new PointUVW(-30.0f, 0.0f, 180.0f);
            SecondTipOffset = new Point3d { X = 0.0f, Y = 0.0f, Z = 0.0f };
        }

        #region Public Properties
        [DataMember]
        public ToolSensorSamplingPoint[] SecondTipSamplingPoints { get; set; }

        [DataMember]
        [XmlAttribute()]
        public double SecondTipXRotation { get; set; }

        [DataMember]
        [XmlAttribute()]
        public double SecondTipYRotation { get; set; }

        [DataMember]
        public Point3d OffsetRotatingToSecondTip { get; set; }

        [DataMember]
        public Point3d OffsetRotatingToSecondTipSecondPose { get; set; }

        [DataMember]
        public Point3d OffsetRotatingToSecondTipThirdPose { get; set; }

        [DataMember]
        public PointUVW SecondTipMeasureToolOrientation { get; set; }

        [DataMember]
        public PointUVW SecondTipToolOrientation { get; set; }

        [DataMember]
        public PointUVW PrintingToolOrientation { get; set; }

        [DataMember]
        [XmlArray]
        public int[] RequiredEmptyBayIndices { get; set; }

        [DataMember]
        public Point3d SecondTipOffset { get; set; }
        #endregion
    }
}
