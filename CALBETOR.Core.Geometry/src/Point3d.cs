using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using log4net;
using MathNet.Spatial.Euclidean;

namespace CALBETOR.Core.Geometry
{
    /// <summary>
    /// Represents a three space point - XYZ
    /// </summary>
    [Serializable]
    [DataContract]
    public class Point3d
    {
        /// <summary>
        /// Two points are near equal when every coordinate differs by at most this much, so
        /// equality, == and the zero-distance shortcut all share this tolerance.
        /// </summary>
        public const float Epsilon = 0.001F;
        public const float EpsilonSquared = 0.0000010000001F;

        /// <summary>
        /// Gets or sets the x.
        /// </summary>
        [XmlAttribute]
        [DataMember]
        public float X { get; set; }

        /// <summary>
        /// Gets or sets the y.
        /// </summary>
        [XmlAttribute]
        [DataMember]
        public float Y { get; set; }

        /// <summary>
        /// Gets or sets the z.
        /// </summary>
        [XmlAttribute]
        [DataMember]
        public float Z { get; set; }

        public static Point3d Zero
        {
            get { return new Point3d(0, 0, 0); }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Point3d"/> class.
        /// </summary>
        public Point3d()
        {
            // A default-constructed point is all NaN, so IsValid returns false for it until every
            // coordinate is set.
            X = float.NaN;
            Y = X;
            Z = X;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            // Equality is tolerance based and so not transitive: with Epsilon 0.001, 0 equals
            // 0.0008 and 0.0008 equals 0.0016, but 0 does not equal 0.0016.
            return obj is Point3d && NearEqual(obj as Point3d);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Point3d"/> class.
        /// </summary>
        /// <param name="x">The x.</param>
        /// <param name="y">The y.</param>
        /// <param name="z">The z.</param>
        public Point3d(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Point3d"/> class.
        /// </summary>
        /// <param name="x">The x.</param>
        /// <param name="y">The y.</param>
        /// <param name="z">The z.</param>
        public Point3d(double x, double y, double z)
        {
            X = (float) x;
            Y = (float) y;
            Z = (float) z;
        }

        public Point3d(Point3d p)
        {
            if (p == null)
            {
                throw new ArgumentNullException("p");
            }

            X = p.X;
            Y = p.Y;
            Z = p.Z;
        }

        /// <summary>
        /// Gets the length.
        /// </summary>
        /// <value>The length.</value>
        public double Length
        {
            get
            {
                return Math.Sqrt(Math.Pow(X, 2) + Math.Pow(Y, 2) + Math.Pow(Z, 2));
            }
        }

        /// <summary>
        /// Gets the length2 d.
        /// </summary>
        /// <value>The length2 d.</value>
        public double Length2D
        {
            get
            {
                return Math.Sqrt(Math.Pow(X, 2) + Math.Pow(Y, 2));
            }
        }

        /// <summary>
        /// Nears the equal.
        /// </summary>
        /// <param name="b">The b.</param>
        /// <returns>System.Boolean.</returns>
        public bool NearEqual(Point3d b)
        {
            // Throws NullReferenceException when b is null; the == operator checks for null before
            // it gets here.
            return NearEqual(b.X, b.Y, b.Z);
        }

        /// <summary>
        /// Nears the equal.
        /// </summary>
        /// <param name="x">The x.</param>
        /// <param name="y">The y.</param>
        /// <param name="z">The z.</param>
        /// <returns>System.Boolean.</returns>
        public bool NearEqual(float x, float y, float z)
        {
            // Any NaN coordinate makes a comparison false, so an invalid point is never near equal
            // to anything, itself included.
            return Math.Abs(x - X) <= Epsilon && Math.Abs(y - Y) <= Epsilon && Math.Abs(z - Z) <= Epsilon;
        }

        /// <summary>
        /// Nears the equal.
        /// </summary>
        /// <param name="x">The x.</param>
        /// <param name="y">The y.</param>
        /// <returns>System.Boolean.</returns>
        public bool NearEqual(float x, float y)
        {
            return Math.Abs(x - X) <= Epsilon && Math.Abs(y - Y) <= Epsilon;
        }

        /// <summary>
        /// Nears the equal.
        /// </summary>
        /// <param name="x">The x.</param>
        /// <param name="y">The y.</param>
        /// <param name="z">The z.</param>
        /// <returns>System.Boolean.</returns>
        public bool NearEqual(double x, double y, double z)
        {
            return Math.Abs(x - X) <= Epsilon && Math.Abs(y - Y) <= Epsilon && Math.Abs(z - Z) <= Epsilon;
        }

        /// <summary>
        /// Nears the equal.
        /// </summary>
        /// <param name="x">The x.</param>
        /// <param name="y">The y.</param>
        /// <returns>System.Boolean.</returns>
        public bool NearEqual(double x, double y)
        {
            return Math.Abs(x - X) <= Epsilon && Math.Abs(y - Y) <= Epsilon;
        }

        /// <summary>
        /// Convert Point3d to string.
        /// </summary>
        /// <returns>Display string.</returns>
        public override string ToString()
        {
            return string.Format("{0:0.000}, {1:0.000}, {2:0.000}", X, Y, Z);
        }

        /// <summary>
        /// Convert Point3d to string.
        /// </summary>
        /// <param name="numDecimalPlaces"></param>
        /// <returns></returns>
        public string ToString(int numDecimalPlaces)
        {
            // The "n" format adds group separators and follows the current culture, so this output
            // can differ from ToString() on other machines.
            var formatString = string.Format("n{0}", numDecimalPlaces);

            return X.ToString(formatString) + ", " + Y.ToString(formatString) + ", " + Z.ToString(formatString);
        }

        public string ToShortString()
        {
            // NaN becomes 0 so an invalid point still prints; the casts truncate toward zero, so
            // 1.9 shows as 1 and -1.9 as -1.
            var intX = float.IsNaN(X) ? 0 : (int)X;
            var intY = float.IsNaN(Y) ? 0 : (int)Y;
            var intZ = float.IsNaN(Z) ? 0 : (int)Z;

            return string.Format("{0},{1},{2}", intX, intY, intZ);
        }

        /// <summary>
        /// Dots the product.
        /// </summary>
        /// <param name="v">The v.</param>
        /// <returns>System.Single.</returns>
        public float DotProduct(Point3d v)
        {
            return (float)(X * v.X + Y * v.Y + Z * v.Z);
        }

        private double AngleDifference(double angle1, double angle2)
        {
            // Wraps the difference into the range [-180, 180); for example, 350 to 10 gives (10 -
            // 350 + 180) % 360 - 180 = 20.
            var difference = (angle2 - angle1 + 180) % 360 - 180;

            // The C# % operator keeps the sign of the dividend, so a negative difference can drop
            // below -180 and needs one more turn; -350 + 180 = -170, and -170 % 360 - 180 = -350,
            // which becomes 10.
            return (difference < -180) ? difference + 360 : difference;
        }

        /// <summary>
        /// Return the smallest distance between joint angles.
        /// </summary>
        /// <param name="b"></param>
        /// <returns></returns>
        public Point3d AngleDistance(Point3d b)
        {
            return new Point3d(AngleDifference(X, b.X), AngleDifference(Y, b.Y), AngleDifference(Z, b.Z));
        }

        /// <summary>
        /// Distance from Point A to Point B.
        /// </summary>
        /// <param name="b">Second point.</param>
        /// <returns>Distance between points.</returns>
        public double Distance(Point3d b)
        {
            return Math.Sqrt(DistanceSqr(b));
        }

        /// <summary>
        /// Distance squared makes it faster. When calculating at a high volume, applications should use this method.
        /// </summary>
        /// <param name="b">The b.</param>
        /// <returns>Distance Squared, the commonly used mathematical value.</returns>
        public double DistanceSqr(Point3d b)
        {
            // Points within Epsilon give exactly 0, so Distance is also 0 for them rather than a
            // tiny positive value.
            if (NearEqual(b))
            {
                return 0;
            }

            return Math.Pow(X - b.X, 2) + Math.Pow(Y - b.Y, 2) + Math.Pow(Z - b.Z, 2);
        }

        public double DistanceSqr2d(Point3d b)
        {
            // The check uses all three axes, so two points far apart in Z but matching in X and Y
            // still get the full XY result, not 0.
            if (NearEqual(b))
            {
                return 0;
            }

            return Math.Pow(X - b.X, 2) + Math.Pow(Y - b.Y, 2);
        }

        /// <summary>
        /// Implements the operator +.
        /// </summary>
        /// <param name="a">a.</param>
        /// <param name="b">The b.</param>
        /// <returns>The result of the operator.</returns>
        public static Point3d operator +(Point3d a, Point3d b)
        {
            return new Point3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        }

        /// <summary>
        /// Implements the operator -.
        /// </summary>
        /// <param name="a">a.</param>
        /// <param name="b">The b.</param>
        /// <returns>The result of the operator.</returns>
        public static Point3d operator -(Point3d a, Point3d b)
        {
            return new Point3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        }

        /// <summary>
        /// Implements the operator +.
        /// </summary>
        /// <param name="a">a.</param>
        /// <param name="b">The b.</param>
        /// <returns>The result of the operator.</returns>
        public static Point3d operator +(Point3d a, DisplacementPoint b)
        {
            return new Point3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        }

        /// <summary>
        /// Implements the operator -.
        /// </summary>
        /// <param name="a">a.</param>
        /// <param name="b">The b.</param>
        /// <returns>The result of the operator.</returns>
        public static Point3d operator -(Point3d a, DisplacementPoint b)
        {
            return new Point3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        }

        /// <summary>
        /// Implements the operator +.
        /// </summary>
        /// <param name="a">a.</param>
        /// <param name="b">The b.</param>
        /// <returns>The result of the operator.</returns>
        public static Point3d operator +(DisplacementPoint a, Point3d b)
        {
            return new Point3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        }

        /// <summary>
        /// Implements the operator -.
        /// </summary>
        /// <param name="a">a.</param>
        /// <param name="b">The b.</param>
        /// <returns>The result of the operator.</returns>
        public static Point3d operator -(DisplacementPoint a, Point3d b)
        {
            return new Point3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        }

        /// <summary>
        /// Point3d the specified p.
        /// </summary>
        /// <param name="a">a.</param>
        /// <param name="b">The b.</param>
        /// <returns>Point3d.</returns>
        public static Point3d operator *(Point3d a, float b)
        {
            return new Point3d(a.X * b, a.Y * b, a.Z * b);
        }

        /// <summary>
        /// Point3d the specified p.
        /// </summary>
        /// <param name="a">a.</param>
        /// <param name="b">The b.</param>
        /// <returns>Point3d.</returns>
        public static Point3d operator /(Point3d a, float b)
        {
            return new Point3d(a.X / b, a.Y / b, a.Z / b);
        }

        /// <summary>
        /// Point3d the specified p.
        /// </summary>
        /// <param name="a">a.</param>
        /// <param name="b">The b.</param>
        /// <returns>Point3d.</returns>
        public static Point3d operator *(Point3d a, int b)
        {
            return new Point3d(a.X * b, a.Y * b, a.Z * b);
        }

        /// <summary>
        /// Point3d the specified p.
        /// </summary>
        /// <param name="a">a.</param>
        /// <param name="b">The b.</param>
        /// <returns>Point3d.</returns>
        public static Point3d operator /(float b, Point3d a)
        {
            // The float comes first, but this still divides the point by b; 2 / p gives p halved,
            // not 2 divided by each coordinate.
            return new Point3d(a.X / b, a.Y / b, a.Z / b);
        }

        /// <summary>
        /// Implements the operator *.
        /// </summary>
        /// <param name="a">a.</param>
        /// <param name="b">The b.</param>
        /// <returns>The result of the operator.</returns>
        public static Point3d operator *(int b, Point3d a)
        {
            return new Point3d(a.X * b, a.Y * b, a.Z * b);
        }

        /// <summary>
        /// Implements the operator /.
        /// </summary>
        /// <param name="a">a.</param>
        /// <param name="b">The b.</param>
        /// <returns>The result of the operator.</returns>
        public static Point3d operator /(Point3d a, int b)
        {
            return new Point3d(a.X / b, a.Y / b, a.Z / b);
        }

        /// <summary>
        /// Implements the operator *.
        /// </summary>
        /// <param name="a">a.</param>
        /// <param name="b">The b.</param>
        /// <returns>The result of the operator.</returns>
        public static Point3d operator *(Point3d a, double b)
        {
            return new Point3d(a.X * b, a.Y * b, a.Z * b);
        }

        /// <summary>
        /// Implements the operator /.
        /// </summary>
        /// <param name="a">a.</param>
        /// <param name="b">The b.</param>
        /// <returns>The result of the operator.</returns>
        public static Point3d operator /(Point3d a, double b)
        {
            return new Point3d(a.X / b, a.Y / b, a.Z / b);
        }

        /// <summary>
        /// Gets the mid point.
        /// </summary>
        /// <param name="a">The p.</param>
        /// <param name="b">The p2.</param>
        /// <returns>System.Double.</returns>
        public static Point3d MidPoint(Point3d a, Point3d b)
        {
            return new Point3d((a.X + b.X) / 2, (a.Y + b.Y) / 2, (a.Z + b.Z) / 2);
        }

        public static bool operator !=(Point3d a, Point3d b)
        {
            if ((object)a == null && (object)b == null)
            {
                return false;
            }

            if ((object)a == null && (object)b != null)
            {
                return true;
            }

            if ((object)a != null && (object)b == null)
            {
                return true;
            }

            // Delegates to the tolerance check, so == and != agree with Equals and stay
            // near-equality tests, not exact comparisons.
            return !a.NearEqual(b);
        }

        public static bool operator ==(Point3d a, Point3d b)
        {
            if ((object)a == null && (object)b == null)
            {
                return true;
            }

            if ((object)a == null && (object)b != null)
            {
                return false;
            }

            if ((object)a != null && (object)b == null)
            {
                return false;
            }

            return a.NearEqual(b);
        }

        /// <summary>
        /// Gets or sets the <see cref="System.Single"/> at the specified i.
        /// </summary>
        /// <param name="i">The i.</param>
        /// <returns>System.Single.</returns>
        public float this[int i]
        {
            get
            {
                switch (i)
                {
                    case 0:
                        return X;
                    case 1:
                        return Y;
                    case 2:
                        return Z;
                    default:
                        // An index outside 0 to 2 reads as NaN rather than throwing, and the
                        // setter ignores it.
                        return float.NaN;
                }
            }
            set
            {
                switch (i)
                {
                    case 0:
                        X = value;
                        break;
                    case 1:
                        Y = value;
                        break;
                    case 2:
                        Z = value;
                        break;
                    default:
                        break;
                }
            }
        }

        public static Point3d Origin
        {
            get
            {
                return new Point3d
                {
                    X = 0,
                    Y = 0,
                    Z = 0
                };
            }
        }

        public static Point3d XAxis
        {
            get
            {
                return new Point3d
                {
                    X = 1,
                    Y = 0,
                    Z = 0
                };
            }
        }

        public static Point3d YAxis
        {
            get
            {
                return new Point3d
                {
                    X = 0,
                    Y = 1,
                    Z = 0
                };
            }
        }

        public static Point3d ZAxis
        {
            get
            {
                return new Point3d
                {
                    X = 0,
                    Y = 0,
                    Z = 1
                };
            }
        }

        public static Point3d MaxValue
        {
            get
            {
                // Every property getter builds a new instance, so callers can change the returned
                // point without affecting later calls.
                return new Point3d { X = float.MaxValue, Y = float.MaxValue, Z = float.MaxValue };
            }
        }

        public static Point3d MinValue
        {
            get
            {
                return new Point3d { X = float.MinValue, Y = float.MinValue, Z = float.MinValue };
            }
        }

        public static Point3d InvalidPoint
        {
            get
            {
                return new Point3d
                {
                    X = float.NaN,
                    Y = float.NaN,
                    Z = float.NaN
                };
            }
        }

        /// <summary>
        /// Determines whether the specified a is valid.
        /// </summary>
        /// <param name="a">a.</param>
        /// <returns>True if the point exists and has no NaN coordinate.</returns>
        public static bool IsValid(Point3d a)
        {
            if (a == null)
            {
                return false;
            }

            return !float.IsNaN(a.X) && !float.IsNaN(a.Y) && !float.IsNaN(a.Z);
        }

        /// <summary>
        /// Gets the minimum.
        /// </summary>
        /// <param name="a">a.</param>
        /// <param name="l">a.</param>
        /// <returns>The result of the operator.</returns>
        public static Point3d Min(Point3d a, LineSegment l)
        {
            return new Point3d(Math.Min(a.X, Math.Min(l[0].X, l[1].X)), Math.Min(a.Y, Math.Min(l[0].Y, l[1].Y)), Math.Min(a.Z, Math.Min(l[0].Z, l[1].Z)));
        }

        /// <summary>
        /// Gets the maximum.
        /// </summary>
        /// <param name="a">.</param>
        /// <param name="l">a.</param>
        /// <returns>The result of the operator.</returns>
        public static Point3d Max(Point3d a, LineSegment l)
        {
            return new Point3d(Math.Max(a.X, Math.Max(l[0].X, l[1].X)), Math.Max(a.Y, Math.Max(l[0].Y, l[1].Y)), Math.Max(a.Z, Math.Max(l[0].Z, l[1].Z)));
        }

        /// <summary>
        /// Nears the equal.
        /// </summary>
        /// <param name="p">The p.</param>
        /// <param name="epsilon">The epsilon.</param>
        /// <returns>is true if both theses values are near equal.</returns>
        public bool NearEqual(Point3d p, double epsilon)
        {
            return Math.Abs(p.X - X) <= epsilon && Math.Abs(p.Y - Y) <= epsilon && Math.Abs(p.Z - Z) <= epsilon;
        }

        public override int GetHashCode()
        {
            // Combining with OR loses bits; near-equal points with slightly different floats can
            // still hash differently.
            return X.GetHashCode() | Y.GetHashCode() | Z.GetHashCode();
        }

        /// <summary>
        /// Return true if this point is between the two given points.
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        public bool Between(Point3d a, Point3d b)
        {
            // Each axis is tested both ways, so a and b can be given in either order; the test is
            // inclusive at both ends.
            if (X >= a.X && X <= b.X || X >= b.X && X <= a.X)
            {
                if (Y >= a.Y && Y <= b.Y || Y >= b.Y && Y <= a.Y)
                {
                    return Z >= a.Z && Z <= b.Z || Z >= b.Z && Z <= a.Z;

                }
            }

            return false;
        }

        /// <summary>
        /// Gets the point at the given angle and radius from this point in the XY plane.
        /// </summary>
        /// <returns></returns>
        public Point3d RelativeTo(double angle, double radius)
        {
            // This copies the current point, so the returned Z keeps this point's Z.
            var center = new Point3d(this);

            // The angle is in radians and is measured from the +X axis.
            var cosTheta = Math.Cos(angle);
            var sinTheta = Math.Sin(angle);

            return new Point3d
                   {
                           X = (float) ((cosTheta * radius) + X),
                           Y = (float) ((sinTheta * radius) + Y),
                           Z = center.Z
                   };
        }

        /// <summary>
        /// Gets the upper left-most point
        /// </summary>
        /// <param name="a">The p.</param>
        /// <param name="b">The s.</param>
        /// <returns>Point3d.</returns>
        internal static Point3d Min(Point3d a, Point3d b)
        {
            return new Point3d(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z));
        }

        /// <summary>
        /// Gets the lower right-most point
        /// </summary>
        /// <param name="a">The p.</param>
        /// <param name="b">The s.</param>
        /// <returns>Point3d.</returns>
        internal static Point3d Max(Point3d a, Point3d b)
        {
            return new Point3d(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z));
        }

        public Point3d Copy()
        {
            return new Point3d(X, Y, Z);
        }

        /// <summary>
        /// Perform a 2-D square inclusiveness calculation first - it is an order of n less work.
        /// </summary>
        /// <param name="center"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        public bool Is2DPointInSquare(Point3d center, double length)
        {
            return center.X - length <= X
                   && center.X + length >= X
                   && center.Y - length <= Y
                   && center.Y + length >= Y;
        }

        /// <summary>
        /// Does this 2-D point exist inside the circle?
        /// </summary>
        /// <param name="center">Center of the circle.</param>
        /// <param name="radius">Radius of the circle.</param>
        /// <returns>if this is within circle it returns true.</returns>
        /// <remarks>We do not include 3-D because we are accounting for the Z dimension later.</remarks>
        public bool Is2DPointInCircle(Point3d center, double radius)
        {
            // The cheaper bounding-square test rejects most far points before any multiplication.
            if (!Is2DPointInSquare(center, radius))
            {
                return false;
            }

            // Compare radius of circle with distance of its center from given point
            float disX = center.X - X;
            float disY = center.Y - Y;
            float XX = disX * disX;
            float YY = disY * disY;
            float distance = XX + YY;
            double rr = (radius * radius);

            // Distances are compared squared, which avoids a square root; a point exactly on the
            // circle counts as inside.
            return distance <= rr;
        }

        public void Round(int numPrecisionDigits)
        {
            X = (float)Math.Round(X, numPrecisionDigits);
            Y = (float)Math.Round(Y, numPrecisionDigits);
            Z = (float)Math.Round(Z, numPrecisionDigits);
        }

        public static Point3d PointOnLine(Point3d first, Point3d last, double cellCount, double cellIndex)
        {
            var first3D = new Vector3D(first.X, first.Y, first.Z);
            var last3D = new Vector3D(last.X, last.Y, last.Z);
            var v3D = last3D - first3D;

            double distanceBetweenCells;

            // With zero or one cell there is no spacing, so every index maps to first rather than
            // dividing by zero.
            if (cellCount <= 1)
            {
                distanceBetweenCells = 0;
            }
            else
            {
                // The cells are spaced so that index 0 is first and index cellCount - 1 is last;
                // for example, a length of 10 with 5 cells gives a spacing of 2.5.
                distanceBetweenCells = v3D.Length / (cellCount - 1);
            }

            // When first and last coincide the vector has zero length and cannot be normalized.
            if (v3D.Length == 0)
            {
                return new Point3d(first.X, first.Y, first.Z);
            }

            var unit = v3D.Normalize();
            var point3D = first3D + unit.ScaleBy(cellIndex * distanceBetweenCells);

            return new Point3d(point3D.X, point3D.Y, point3D.Z);
        }

        public static Point3d PointOnPlane(Point3d first, Point3d firstRowLast, Point3d last, double rowCount, double columnCount, double row, double column)
        {
            var firstRow3D = new Vector3D(first.X, first.Y, first.Z);
            var firstRowLast3D = new Vector3D(firstRowLast.X, firstRowLast.Y, firstRowLast.Z);
            var lastRow3D = new Vector3D(last.X, last.Y, last.Z);

            // Column direction runs from first to firstRowLast, along the first row.
            var vCol3D = firstRowLast3D - firstRow3D;

            double columnDistanceBetweenCells;

            if (columnCount <= 1)
            {
                columnDistanceBetweenCells = 0;
            }
            else
            {
                columnDistanceBetweenCells = vCol3D.Length / (columnCount - 1);
            }

            // Row direction runs from the end of the first row to last, so last marks the final
            // column of the last row.
            var rowVector = lastRow3D - firstRowLast3D;

            double rowDistanceBetweenCells;

            if (rowCount <= 1)
            {
                rowDistanceBetweenCells = 0;
            }
            else
            {
                rowDistanceBetweenCells = rowVector.Length / (rowCount - 1);
            }

            var unitCol = vCol3D.Normalize();
            var onCol = firstRow3D + unitCol.ScaleBy(column * columnDistanceBetweenCells);

            var point3D = onCol;
            if (rowVector.Length > 0)
            {
                var unitRow = rowVector.Normalize();
                // The row offset is added to the position along the first row, which makes the grid a
                // parallelogram built from the two edge vectors.
                point3D = onCol + unitRow.ScaleBy(row * rowDistanceBetweenCells);
            }

            return new Point3d(point3D.X, point3D.Y, point3D.Z);
        }
    }
}
