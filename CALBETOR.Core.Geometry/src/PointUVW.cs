using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace CALBETOR.Core.Geometry
{
    /// <summary>
    /// Represents a three space point - UVW
    /// </summary>
    [Serializable]
    [DataContract]
    public class PointUVW
    {
        /// <summary>
        /// This tolerance is ten times tighter than Point3d.Epsilon, so the same pair of values can
        /// be equal as Point3d and unequal as PointUVW.
        /// </summary>
        public const float epsilon = 0.0001f;

        /// <summary>
        /// Gets or sets the u.
        /// </summary>
        [XmlAttribute]
        [DataMember]
        public float U { get; set; }

        /// <summary>
        /// Gets or sets the v.
        /// </summary>
        [XmlAttribute]
        [DataMember]
        public float V { get; set; }

        /// <summary>
        /// Gets or sets the w.
        /// </summary>
        [XmlAttribute]
        [DataMember]
        public float W { get; set; }

        public static PointUVW Zero
        {
            get { return new PointUVW(0, 0, 0); }
        }

        public double Angle()
        {
            // Returns the angle of (U, V) from the +U axis in radians, in the range -pi to pi; W
            // is ignored.
            return Math.Atan2(V, U);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PointUVW"/> class.
        /// </summary>
        public PointUVW()
        {
            // A default instance is all NaN, so IsValid reports false until every value is set.
            U = float.NaN;
            V = U;
            W = U;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            return obj is PointUVW && NearEqual(obj as PointUVW);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PointUVW"/> class.
        /// </summary>
        /// <param name="u">The x.</param>
        /// <param name="v">The y.</param>
        /// <param name="w">The z.</param>
        public PointUVW(float u, float v, float w)
        {
            U = u;
            V = v;
            W = w;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PointUVW"/> class.
        /// </summary>
        /// <param name="u">The x.</param>
        /// <param name="v">The y.</param>
        /// <param name="w">The z.</param>
        public PointUVW(double u, double v, double w)
        {
            U = (float)u;
            V = (float)v;
            W = (float)w;
        }

        /// <summary>
        /// Gets the length.
        /// </summary>
        /// <value>The length.</value>
        public double Length
        {
            get
            {
                return Math.Sqrt(Math.Pow(U, 2) + Math.Pow(V, 2) + Math.Pow(W, 2));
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
                return Math.Sqrt(Math.Pow(U, 2) + Math.Pow(V, 2));
            }
        }

        /// <summary>
        /// Nears the equal.
        /// </summary>
        /// <param name="b">The b.</param>
        /// <returns>System.Boolean.</returns>
        public bool NearEqual(PointUVW b)
        {
            // A null argument returns false rather than throwing.
            return b != null && NearEqual(b.U, b.V, b.W);
        }

        /// <summary>
        /// Nears the equal.
        /// </summary>
        /// <param name="u">The x.</param>
        /// <param name="v">The y.</param>
        /// <param name="w">The z.</param>
        /// <returns>System.Boolean.</returns>
        public bool NearEqual(float u, float v, float w)
        {
            return Math.Abs(U - u) <= epsilon && Math.Abs(V - v) <= epsilon && Math.Abs(W - w) <= epsilon;
        }

        /// <summary>
        /// Nears the equal.
        /// </summary>
        /// <param name="U">The x.</param>
        /// <param name="V">The y.</param>
        /// <returns>System.Boolean.</returns>
        public bool NearEqual(float U, float V)
        {
            // The parameters hide the properties, so this. is needed to reach the stored values.
            return Math.Abs(U - this.U) <= epsilon && Math.Abs(V - this.V) <= epsilon;
        }

        /// <summary>
        /// Nears the equal.
        /// </summary>
        /// <param name="U">The x.</param>
        /// <param name="V">The y.</param>
        /// <param name="W">The z.</param>
        /// <returns>System.Boolean.</returns>
        public bool NearEqual(double U, double V, double W)
        {
            return Math.Abs(U - this.U) <= epsilon && Math.Abs(V - this.V) <= epsilon && Math.Abs(W - this.W) <= epsilon;
        }

        /// <summary>
        /// Nears the equal.
        /// </summary>
        /// <param name="U">The x.</param>
        /// <param name="V">The y.</param>
        /// <returns>System.Boolean.</returns>
        public bool NearEqual(double U, double V)
        {
            return Math.Abs(U - this.U) <= epsilon && Math.Abs(V - this.V) <= epsilon;
        }

        /// <summary>
        /// Convert PointUVW to string.
        /// </summary>
        /// <returns>Display string.</returns>
        public override string ToString()
        {
            return string.Format("{0},{1},{2}", U, V, W);
        }

        /// <summary>
        /// Convert PointUVW to string.
        /// </summary>
        /// <param name="numDecimalPlaces"></param>
        /// <returns></returns>
        public string ToString(int numDecimalPlaces)
        {
            string formatString = string.Format("n{0}", numDecimalPlaces);

            return U.ToString(formatString) + ", " + V.ToString(formatString) + ", " + W.ToString(formatString);
        }

        /// <summary>
        /// Dots the product.
        /// </summary>
        /// <param name="v">The v.</param>
        /// <returns>System.Single.</returns>
        public float dotproduct(PointUVW v)
        {
            return (float)(U * v.U + V * v.V + W * v.W);
        }

        /// <summary>
        /// Euclidean distance from Point A to Point B.
        /// </summary>
        /// <param name="b">Second point.</param>
        /// <returns>Distance between points.</returns>
        public double distance(PointUVW b)
        {
            return Math.Sqrt(Math.Pow(U - b.U, 2) + Math.Pow(V - b.V, 2) + Math.Pow(W - b.W, 2));
        }

        /// <summary>
        /// Distance squared makes it faster. When calculating at a high volume, applications should use this method.
        /// </summary>
        /// <param name="b">The b.</param>
        /// <returns>Distance Squared, the commonly used mathematical value.</returns>
        public double distanceSqr(PointUVW b)
        {
            return Math.Pow(U - b.U, 2) + Math.Pow(V - b.V, 2) + Math.Pow(W - b.W, 2);
        }

        public double distanceSqr2d(PointUVW b)
        {
            return Math.Pow(U - b.U, 2) + Math.Pow(V - b.V, 2);
        }

        /// <summary>
        /// Implements the operator +.
        /// </summary>
        /// <param name="a">a.</param>
        /// <param name="b">The b.</param>
        /// <returns>The result of the operator.</returns>
        public static PointUVW operator +(PointUVW a, PointUVW b)
        {
            return new PointUVW(a.U + b.U, a.V + b.V, a.W + b.W);
        }

        /// <summary>
        /// Implements the operator -.
        /// </summary>
        /// <param name="a">a.</param>
        /// <param name="b">The b.</param>
        /// <returns>The result of the operator.</returns>
        public static PointUVW operator -(PointUVW a, PointUVW b)
        {
            return new PointUVW(a.U - b.U, a.V - b.V, a.W - b.W);
        }

        /// <summary>
        /// PointUVW the specified p.
        /// </summary>
        /// <param name="a">a.</param>
        /// <param name="b">The b.</param>
        /// <returns>PointUVW.</returns>
        public static PointUVW operator *(PointUVW a, float b)
        {
            return new PointUVW(a.U * b, a.V * b, a.W * b);
        }

        /// <summary>
        /// PointUVW the specified p.
        /// </summary>
        /// <param name="a">a.</param>
        /// <param name="b">The b.</param>
        /// <returns>PointUVW.</returns>
        public static PointUVW operator /(PointUVW a, float b)
        {
            return new PointUVW(a.U / b, a.V / b, a.W / b);
        }

        /// <summary>
        /// PointUVW the specified p.
        /// </summary>
        /// <param name="a">a.</param>
        /// <param name="b">The b.</param>
        /// <returns>PointUVW.</returns>
        public static PointUVW operator *(PointUVW a, int b)
        {
            return new PointUVW(a.U * b, a.V * b, a.W * b);
        }

        /// <summary>
        /// PointUVW the specified p.
        /// </summary>
        /// <param name="a">a.</param>
        /// <param name="b">The b.</param>
        /// <returns>PointUVW.</returns>
        public static PointUVW operator /(float b, PointUVW a)
        {
            // The float comes first, but the point is still divided by b.
            return new PointUVW(a.U / b, a.V / b, a.W / b);
        }

        /// <summary>
        /// Implements the operator *.
        /// </summary>
        /// <param name="a">a.</param>
        /// <param name="b">The b.</param>
        /// <returns>The result of the operator.</returns>
        public static PointUVW operator *(int b, PointUVW a)
        {
            return new PointUVW(a.U * b, a.V * b, a.W * b);
        }

        /// <summary>
        /// Implements the operator /.
        /// </summary>
        /// <param name="a">a.</param>
        /// <param name="b">The b.</param>
        /// <returns>The result of the operator.</returns>
        public static PointUVW operator /(PointUVW a, int b)
        {
            return new PointUVW(a.U / b, a.V / b, a.W / b);
        }

        /// <summary>
        /// Implements the operator *.
        /// </summary>
        /// <param name="a">a.</param>
        /// <param name="b">The b.</param>
        /// <returns>The result of the operator.</returns>
        public static PointUVW operator *(PointUVW a, double b)
        {
            return new PointUVW(a.U * b, a.V * b, a.W * b);
        }

        /// <summary>
        /// Implements the operator /.
        /// </summary>
        /// <param name="a">a.</param>
        /// <param name="b">The b.</param>
        /// <returns>The result of the operator.</returns>
        public static PointUVW operator /(PointUVW a, double b)
        {

            return new PointUVW(a.U / b, a.V / b, a.W / b);
        }

        /// <summary>
        /// Gets the mid point.
        /// </summary>
        /// <param name="a">The p.</param>
        /// <param name="b">The p2.</param>
        /// <returns>System.Double.</returns>
        public static PointUVW MidPoint(PointUVW a, PointUVW b)
        {
            return new PointUVW((a.U + b.U) / 2, (a.V + b.V) / 2, (a.W + b.W) / 2);
        }

        /// <summary>
        /// Intersect2Ds the specified l1.
        /// </summary>
        /// <param name="l1">The l1.</param>
        /// <param name="l2">The l2.</param>
        /// <returns>PointUVW.</returns>
        public static PointUVW Intersect2D(PointUVW l1, PointUVW l2)
        {
            // l1 and l2 hold line coefficients (a, b, c) of a*U + b*V = c, not points; d is 0 for
            // parallel lines, which yields infinite or NaN values.
            double d = l1[0] * l2[1] - l2[0] * l1[1];

            return new PointUVW((l2[1] * l1[2] - l1[1] * l2[2]) / d, (l1[0] * l2[2] - l2[0] * l1[2]) / d, 0);
        }

        private double[] ToLine(PointUVW p1, PointUVW p2)
        {
            var line = new double[] { p2.V - p1.V, p1.U - p2.U, 0 };

            line[2] = line[0] * p1.U + line[1] * p1.V;

            return line;
        }

        /// <summary>
        /// Intersection of the line through l1Start and l1End with the line through l2Start and l2End.
        /// </summary>
        /// <param name="l1Start"></param>
        /// <param name="l2Start"></param>
        /// <param name="l1End"></param>
        /// <param name="l2End"></param>
        /// <returns></returns>
        public static PointUVW Intersect(PointUVW l1Start, PointUVW l1End, PointUVW l2Start, PointUVW l2End)
        {
            // Builds the coefficients a = dV and b = -dU, so each start point satisfies a*U + b*V
            // = c.
            var l1 = new double[]
                         {
                                 l1End.V - l1Start.V, l1Start.U - l1End.U, 0
                         };

            l1[2] = l1[0] * l1Start.U + l1[1] * l1Start.V;

            var l2 = new double[]
                         {
                                 l2End.V - l2Start.V, l2Start.U - l2End.U, 0
                         };

            l2[2] = l2[0] * l2Start.U + l2[1] * l2Start.V;

            // Cramer's rule; parallel or coincident lines make d 0 and the result infinite or NaN
            // instead of throwing.
            var d = (l1[0] * l2[1]) - (l2[0] * l1[1]);

            return new PointUVW((l2[1] * l1[2] - l1[1] * l2[2]) / d, (l1[0] * l2[2] - l2[0] * l1[2]) / d, 0);
        }

        public static PointUVW Norm(PointUVW a)
        {
            // Scales by the absolute sum of the components, not the vector length; for example,
            // (1, 2, 1) becomes (0.25, 0.5, 0.25), and a sum of 0 gives infinite or NaN values.
            var denominator = a.U + a.V + a.W;

            return a / (float)Math.Abs(denominator);
        }

        public static bool operator !=(PointUVW a, PointUVW b)
        {
            return !(a == b);
        }

        public static bool operator ==(PointUVW a, PointUVW b)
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
                        return U;
                    case 1:
                        return V;
                    case 2:
                        return W;
                    default:
                        return float.NaN;
                }
            }
            set
            {
                switch (i)
                {
                    case 0:
                        U = value;
                        break;
                    case 1:
                        V = value;
                        break;
                    case 2:
                        W = value;
                        break;
                    default:
                        break;
                }
            }
        }

        public static PointUVW Origin
        {
            get
            {
                return new PointUVW
                {
                    U = 0,
                    V = 0,
                    W = 0
                };
            }
        }

        public static PointUVW UAUis
        {
            get
            {
                return new PointUVW
                {
                    U = 1,
                    V = 0,
                    W = 0
                };
            }
        }

        public static PointUVW VAUis
        {
            get
            {
                return new PointUVW
                {
                    U = 0,
                    V = 1,
                    W = 0
                };
            }
        }

        public static PointUVW WAUis
        {
            get
            {
                return new PointUVW
                {
                    U = 0,
                    V = 0,
                    W = 1
                };
            }
        }

        public static PointUVW MaUValue
        {
            get
            {
                return new PointUVW { U = float.MaxValue, V = float.MaxValue, W = float.MaxValue };
            }
        }

        public static PointUVW MinValue
        {
            get
            {
                return new PointUVW { U = float.MinValue, V = float.MinValue, W = float.MinValue };
            }
        }

        public static PointUVW InvalidPoint
        {
            get
            {
                return new PointUVW
                {
                    U = float.NaN,
                    V = float.NaN,
                    W = float.NaN
                };
            }
        }

        /// <summary>
        /// Determines whether the specified a is valid.
        /// </summary>
        /// <param name="a">a.</param>
        /// <returns>True if the point exists and has no NaN coordinate.</returns>
        public static bool IsValid(PointUVW a)
        {
            if (a == null)
            {
                return false;
            }

            return !float.IsNaN(a.U) && !float.IsNaN(a.V) && !float.IsNaN(a.W);
        }

        /// <summary>
        /// Nears the equal.
        /// </summary>
        /// <param name="p">The p.</param>
        /// <param name="epsilon">The epsilon.</param>
        /// <returns>is true if both theses values are near equal.</returns>
        public bool NearEqual(PointUVW p, double epsilon)
        {
            return Math.Abs(p.U - U) <= epsilon && Math.Abs(p.V - V) <= epsilon && Math.Abs(p.W - W) <= epsilon;
        }

        public override int GetHashCode()
        {
            // Combining with OR loses bits, so the hash spreads values poorly.
            return U.GetHashCode() | V.GetHashCode() | W.GetHashCode();
        }

        /// <summary>
        /// Return true if this point is between the two given points.
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        public bool Between(PointUVW a, PointUVW b)
        {
            if (U >= a.U && U <= b.U || U >= b.U && U <= a.U)
            {
                if (V >= a.V && V <= b.V || V >= b.V && V <= a.V)
                {
                    return W >= a.W && W <= b.W || W >= b.W && W <= a.W;

                }
            }

            return false;
        }

        /// <summary>
        /// Gets the point at the given angle and radius from this point in the UV plane.
        /// </summary>
        /// <returns></returns>
        public PointUVW RelativeTo(double angle, int radius)
        {
            // The result keeps this point's W.
            var center = this;

            var cosTheta = Math.Cos(angle);
            var sinTheta = Math.Sin(angle);

            return new PointUVW
                   {
                           U = (float) ((cosTheta * radius) + U),
                           V = (float) ((sinTheta * radius) + V),
                           W = center.W
                   };
        }

        /// <summary>
        /// Gets the upper left-most point
        /// </summary>
        /// <param name="a">The p.</param>
        /// <param name="b">The s.</param>
        /// <returns>PointUVW.</returns>
        internal static PointUVW Min(PointUVW a, PointUVW b)
        {
            return new PointUVW(Math.Min(a.U, b.U), Math.Min(a.V, b.V), Math.Min(a.W, b.W));
        }

        /// <summary>
        /// Gets the lower right-most point
        /// </summary>
        /// <param name="a">The p.</param>
        /// <param name="b">The s.</param>
        /// <returns>PointUVW.</returns>
        internal static PointUVW Max(PointUVW a, PointUVW b)
        {
            return new PointUVW(Math.Max(a.U, b.U), Math.Max(a.V, b.V), Math.Max(a.W, b.W));
        }

        public Point3d ToPoint3d()
        {
            return new Point3d(U, V, W);
        }

        public void Round(int numPrecisionDigits)
        {
            U = (float)Math.Round(U, numPrecisionDigits);
            V = (float)Math.Round(V, numPrecisionDigits);
            W = (float)Math.Round(W, numPrecisionDigits);
        }
    }
}
