/*
 * Stores a serializable pair of double X and Y values with component-wise addition, subtraction,
 * scaling by a scalar and exact equality. The fields are public and writable, and since it is a
 * struct each copy can be edited on its own.
 */
using System;
using System.Xml.Serialization;
using System.Runtime.Serialization;

namespace CALBETOR.Core.Geometry
{
    //
    // Represent a XY coordinate pair.
    //
    [Serializable]
    [DataContract]
    public struct Point2d
    {
        [XmlAttribute()]
        [DataMember]
        public double X;
        [XmlAttribute()]
        [DataMember]
        public double Y;

        // Constructor.
        public Point2d(double x, double y)
        {
            X = x;
            Y = y;
        }

        #region C# Magic-ery

        // Test values for object equality.
        public static Point2d operator +(Point2d a, Point2d b) => new Point2d(a.X + b.X, a.Y + b.Y);
        public static Point2d operator -(Point2d a, Point2d b) => new Point2d(a.X - b.X, a.Y - b.Y);
        public static Point2d operator *(Point2d a, double scalar) => new Point2d(a.X * scalar, a.Y * scalar);
        /// <summary>
        /// Dividing by zero throws nothing: it yields infinity or NaN components under double
        /// arithmetic.
        /// </summary>
        public static Point2d operator /(Point2d a, double scalar) => new Point2d(a.X / scalar, a.Y / scalar);
        /// <summary>
        /// Equality is exact, with no tolerance, so (0.1 + 0.2, 0) is not equal to (0.3, 0), and a
        /// point holding NaN never equals itself.
        /// </summary>
        public static bool operator ==(Point2d a, Point2d b) => a.X == b.X && a.Y == b.Y;
        public static bool operator !=(Point2d a, Point2d b) => !(a == b);
        public override bool Equals(object o) => (o is Point2d) ? ((Point2d)o == this) : false;
        public override int GetHashCode() => ((unchecked(17 * 23) + X.GetHashCode()) * 23) + Y.GetHashCode();

        // Read-only printing format.
        public override string ToString() => $"{{ {X:0.000}, {Y:0.000} }}";
        #endregion
    }
}
