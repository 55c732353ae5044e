/*
 * Holds an X and Z pair of doubles for data-contract serialization; the parameterless constructor
 * leaves both at zero.
 */
using System.Runtime.Serialization;

namespace CALBETOR.Core.Geometry
{
    [DataContract]
    public class PointXZ
    {
        [DataMember]
        public double X { get; set; }

        [DataMember]
        public double Z { get; set; }

        public PointXZ()
        {
        }

        public PointXZ(double x, double z)
        {
            X = x;
            Z = z;
        }
    }
}
