/*
 * Serializable robot pose made of a position (XYZ), an angle triple (UVW) and an arm setting.
 * Constructors take numbers, Point3d pairs or arrays, or another pose; the parameterless one
 * starts from the invalid markers of Point3d and PointUVW. Distances use XYZ only. The + and -
 * operators combine XYZ and UVW component by component and leave Arm at its default.
 */
using System.Runtime.Serialization;

namespace CALBETOR.Core.Geometry
{
    [DataContract]
    [System.Serializable]
    public class SixAxisPoint
    {
        [DataMember]
        public Point3d XYZ { get; set; }

        [DataMember]
        public PointUVW UVW { get; set; }

        [DataMember]
        public RobotPartArm Arm { get; set; }

        public SixAxisPoint()
        {
            XYZ = Point3d.InvalidPoint;
            UVW = PointUVW.InvalidPoint;
        }

        public SixAxisPoint(double x, double y, double z, float u, float v, float w)
        {
            XYZ = new Point3d(x, y, z);
            UVW = new PointUVW(u, v, w);
        }

        public SixAxisPoint(double x, double y, double z, float u, float v, float w, RobotPartArm arm)
        {
            XYZ = new Point3d(x, y, z);
            UVW = new PointUVW(u, v, w);
            Arm = arm;
        }

        public SixAxisPoint(Point3d xyz, PointUVW uvw)
        {
            XYZ = xyz;
            UVW = uvw;
        }

        public SixAxisPoint(Point3d xyz, Point3d uvw)
        {
            XYZ = xyz;
            UVW = new PointUVW(uvw.X, uvw.Y, uvw.Z);
        }

        public SixAxisPoint(Point3d xyz, Point3d uvw, RobotPartArm arm)
        {
            XYZ = xyz;
            UVW = new PointUVW(uvw.X, uvw.Y, uvw.Z);
            Arm = arm;
        }

        /// <summary>
        /// The array must hold at least two entries. Index 0 is the position, and index 1 carries
        /// U, V and W in its first three components. Arm is left at its default.
        /// </summary>
        public SixAxisPoint(Point3d[] point3d)
        {
            XYZ = point3d[0];
            UVW = new PointUVW(point3d[1][0], point3d[1][1], point3d[1][2]);
        }

        /// <summary>
        /// XYZ and UVW are rebuilt from their indexed components instead of being assigned, so the
        /// new pose does not share those objects with pointToCopy.
        /// </summary>
        public SixAxisPoint(SixAxisPoint pointToCopy)
        {
            XYZ = new Point3d(pointToCopy.XYZ[0], pointToCopy.XYZ[1], pointToCopy.XYZ[2]);
            UVW = new PointUVW(pointToCopy.UVW[0], pointToCopy.UVW[1], pointToCopy.UVW[2]);
            Arm = pointToCopy.Arm;
        }

        public double Distance(SixAxisPoint to)
        {
            return XYZ.Distance(to.XYZ);
        }

        public double DistanceSqr(SixAxisPoint to)
        {
            return XYZ.DistanceSqr(to.XYZ);
        }

        /// <summary>
        /// Returns the squared distance in XY from DistanceSqr2d, so compare it against squared
        /// thresholds.
        /// </summary>
        public double Distance2d(SixAxisPoint to)
        {
            return XYZ.DistanceSqr2d(to.XYZ);
        }

        public override string ToString()
        {
            return $"X: {XYZ.X}  Y: {XYZ.Y}  Z: {XYZ.Z}  U: {UVW.U}  V: {UVW.V}  W: {UVW.W}, arm: {Arm}";
        }

        /// <summary>
        /// Passes the same digit count to the Round methods of XYZ and UVW; Arm is untouched.
        /// </summary>
        public void Round(int numPrecisionDigits)
        {
            XYZ.Round(numPrecisionDigits);
            UVW.Round(numPrecisionDigits);
        }

        public static SixAxisPoint operator +(SixAxisPoint a, SixAxisPoint b)
        {
            return new SixAxisPoint(a.XYZ + b.XYZ, a.UVW + b.UVW);
        }

        public static SixAxisPoint operator -(SixAxisPoint a, SixAxisPoint b)
        {
            return new SixAxisPoint(a.XYZ - b.XYZ, a.UVW - b.UVW);
        }
    }
}
