/*
 * Holds three default poses and offsets, serializable both as XML elements and through a data
 * contract.
 */
using CALBETOR.Core.Geometry;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace BioAssemblyBot.Core.Calibration
{
    /// <summary>
    /// This is used to set the orientation upright or reversed.
    /// </summary>
    [DataContract]
    public class LargeCapacityCalibration
    {
        /// <summary>
        /// The XML serializer constructs the object first, so a missing element keeps this
        /// initializer value; DataContractSerializer does not run initializers, so there a missing
        /// member is left null.
        /// </summary>
        [XmlElement]
        [DataMember]
        public PointUVW ToolOrientation { get; set; } = new PointUVW(0, -10.809, 23.319);

        [XmlElement]
        [DataMember]
        public PointUVW PrintingOrientation { get; set; } = new PointUVW(-94.981, 0, 180);

        [XmlElement]
        [DataMember]
        public Point3d ApproximateTipOffset { get; set; } = new Point3d(-50, 50, 0);
    }
}
