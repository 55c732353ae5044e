using System.Xml.Serialization;

namespace CALBETOR.Core.Geometry
{
    /// <summary>
    /// Defines a 3D point with displacement.
    /// </summary>
    [System.Serializable]
    public class DisplacementPoint
    {
        /// <summary>
        /// displacement value of displaced part
        /// </summary>
        [XmlAttribute]
        public int Displacement { get; set; }
        /// <summary>
        /// X of point
        /// </summary>
        [XmlAttribute]
        public float X { get; set; }
        /// <summary>
        /// Y of point
        /// </summary>
        [XmlAttribute]
        public float Y { get; set; }
        /// <summary>
        /// Z of point
        /// </summary>
        [XmlAttribute]
        public float Z { get; set; }

        /// <summary>
        /// Initilaize a point displacement. Defaults properties to 0
        /// </summary>
        public DisplacementPoint()
        {

        }
        /// <summary>
        /// Creates a DP point from discrete values
        /// </summary>
        /// <param name="d">displacecment value</param>
        /// <param name="x">X of point</param>
        /// <param name="y">Y of point</param>
        /// <param name="z">Z of point</param>
        public DisplacementPoint(int d, float x, float y, float z)
        {
            // All four values are stored as XML attributes, so they serialize onto a single
            // element.
            Displacement = d;
            X = x;
            Y = y;
            Z = z;
        }
        /// <summary>
        /// Creates new point 
        /// </summary>
        /// <param name="displacement"></param>
        /// <param name="p"></param>
        public DisplacementPoint(ushort displacement, Point3d p)
            : this(displacement, p.X, p.Y, p.Z) { }
        /// <summary>
        /// Returns a string representation of object
        /// </summary>
        /// <returns>like so X:=10 Y:=0 Z:=20 D:=20</returns>
        public override string ToString()
        {
            return string.Format("X:={0} Y:={1} Z:={2} D:={3}", X, Y, Z, Displacement);
        }
        /// <summary>
        /// Converts to 3D point
        /// </summary>
        /// <returns>a 3D point with the displacement removed.</returns>
        public Point3d ToPoint()
        {
            // The displacement value is dropped; floats are widened back to doubles.
            return new Point3d(X, Y, Z);
        }
    }
}
