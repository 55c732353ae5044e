/*
 * Holds a health reading for one robot part as an integer percentage, serialized as a data
 * contract that may also carry the joint subtype.
 */
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace BioAssemblyBot.Core.Physical.Robots
{
    [DataContract]
    [KnownType(typeof(RobotHealthJoint))]
    public class RobotHealth
    {
        public RobotHealth()
        {
        }

        public RobotHealth(RobotPart robotPart, int percent1)
        {
            RobotPart = robotPart;
            Percent1 = percent1;
        }

        [DataMember] public RobotPart RobotPart;

        [DataMember] public int Percent1;
    }
}
