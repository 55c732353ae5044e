/*
 * Describes the base that a robot is mounted on, as a physical object with a position, size and
 * provider, plus a robot number and an identifier.
 */
using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Physical;
using log4net;

namespace BioAssemblyBot.Core.Physical.Robots
{
    [Serializable]
    [DataContract(IsReference = true)]
    public class RobotMountingBase : PhysicalObject
    {
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public RobotMountingBase(
            Guid id,
            int robotNumber,
            SixAxisPoint position,
            Point3d size,
            IPhysicalProvider physical
        ) : base(physical, position, size)
        {
            Id = id;
            RobotNumber = robotNumber;
        }

        /// <summary>
        /// Passes a null physical provider to the base and leaves Id as an empty Guid and
        /// RobotNumber as zero.
        /// </summary>
        public RobotMountingBase() : base(null)
        {
        }

        /// <summary>
        /// RobotNumber has no DataMember attribute and is set only by the full constructor, so it
        /// is not carried through data-contract serialization.
        /// </summary>
        public int RobotNumber { get; }

        /// <summary>
        /// Serialized as a data member and, under XmlSerializer, written as an XML attribute.
        /// </summary>
        [DataMember]
        [XmlAttribute]
        public Guid Id { get; set; }
    }
}
