/*
 * Extends the single-percentage health reading with five more integer percentages, so one joint
 * reading carries six values in total.
 */
using System.Runtime.Serialization;

namespace BioAssemblyBot.Core.Physical.Robots
{
    [DataContract]
    public class RobotHealthJoint : RobotHealth
    {
        public RobotHealthJoint()
        {
        }

        /// <summary>
        /// The robot part and the first percentage go to the base class, and the remaining five are
        /// stored here in order.
        /// </summary>
        public RobotHealthJoint(
            RobotPart robotPart,
            int percent1,
            int percent2,
            int percent3,
            int percent4,
            int percent5,
            int percent6
        ) : base(robotPart, percent1)
        {
            Percent2 = percent2;
            Percent3 = percent3;
            Percent4 = percent4;
            Percent5 = percent5;
            Percent6 = percent6;
        }

        [DataMember] public int Percent2;

        [DataMember] public int Percent3;

        [DataMember] public int Percent4;

        [DataMember] public int Percent5;

        [DataMember] public int Percent6;
    }
}
