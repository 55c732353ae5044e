/*
 * Wraps a Point3d used as a 3D direction. It offers cross product, normalization, angle,
 * component-wise min and max, and operators that return new vectors. The static Normalize(Vector)
 * divides the passed vector in place. DotProduct calls it on both operands, so a dot product or an
 * Angle call leaves both vectors at unit length. Several results pass through float.
 */
using System;

namespace CALBETOR.Core.Geometry
{
    public class Vector
    {
        public Point3d Values;

        public Vector(Point3d vector)
        {
            Values = vector;
        }

        public Vector(Point3d a, Point3d b)
        {
            Values = b - a;
        }

        public Vector(float X, float Y, float Z)
        {
            Values = new Point3d(X, Y, Z);
        }

        /// <summary>
        /// Treats each input as line coefficients (a, b, c) for a·x + b·y = c and solves the pair
        /// by Cramer's rule; d is the determinant. Example: (1,0,2) and (0,1,3) give d=1 and the
        /// point (2, 3, 0). Parallel lines give d=0, so the division yields infinity or NaN rather
        /// than throwing.
        /// </summary>
        public static Point3d Intersect2D(Point3d vector1, Point3d vector2)
        {
            //Note Z intersection redundant but implemented for compatibility with 3d lines
            var d = vector1[0] * vector2[1] - vector2[0] * vector1[1];

            return new Point3d((vector2[1] * vector1[2] - vector1[1] * vector2[2]) / d,
                                   (vector1[0] * vector2[2] - vector2[0] * vector1[2]) / d,
                                   0);
        }

        public Vector Cross(Vector b)
        {
            return new Vector(
                Values.Y * b.Values.Z - Values.Z * b.Values.Y,
                Values.Z * b.Values.X - Values.X * b.Values.Z,
                Values.X * b.Values.Y - Values.Y * b.Values.X);
        }

        public static Vector Normalize(Vector v)
        {
            float length = (float)Math.Sqrt((v.Values.X * v.Values.X) + (v.Values.Y * v.Values.Y) + (v.Values.Z * v.Values.Z));
            if(length > 0)
            {
                v.Values /= length;  //Divide components by length
            }

            return v;
        }

        /// <summary>
        /// Both operands are normalized in place first, so the result is the cosine of the angle
        /// between them. A zero-length vector stays zero and gives 0.
        /// </summary>
        public float DotProduct(Vector v)
        {
            Vector norm1 = Normalize(v);
            Vector norm2 = Normalize(this);
            return (float)(
                (norm1.Values.X * norm2.Values.X)
                + (norm1.Values.Y * norm2.Values.Y)
                + (norm1.Values.Z * norm2.Values.Z));
        }

        public double Angle(Vector v)
        {
            // Rounding can push the cosine slightly past ±1, so it is clamped before Acos.
            return Math.Acos(Math.Max(-1.0, Math.Min(1.0, (double)DotProduct(v))));
        }

        /// <summary>
        /// Builds two vectors perpendicular to the segment direction a. r is the helper point
        /// crossed with a, and s is r crossed with a, so a, r and s are mutually perpendicular. The
        /// helper sits 10 units above the higher end in Y and Z, with X at the midpoint. If it is
        /// parallel to a, both r and s come out zero. Neither result is scaled to unit length.
        /// </summary>
        public static void CalculateOrthoNormalFromPoints(Point3d originPoint, Point3d endPoint, ref Point3d r, ref Point3d s)
        {
            //http://math.stackexchange.com/questions/137362/how-to-find-perpendicular-vector-to-another-vector
            //a dot b = 0, a is vector 1, b is vector 2
            //(a - origin) X (b - origin) = 0; orthonormal
            Point3d a = endPoint - originPoint;

            float x = (originPoint.X + endPoint.X) / 2.0f;
            float y = originPoint.Y > endPoint.Y ? originPoint.Y + 10.0f : endPoint.Y + 10.0f;
            float z = originPoint.Z > endPoint.Z ? originPoint.Z + 10.0f : endPoint.Z + 10.0f;
            var orig = new Point3d(x, y, z);

            float cx = (orig.Y * a.Z) - (orig.Z * a.Y);
            float cy = (orig.Z * a.X) - (orig.X * a.Z);
            float cz = (orig.X * a.Y) - (orig.Y * a.X);

            r = new Point3d(cx, cy, cz);

            cx = (r.Y * a.Z) - (r.Z * a.Y);
            cy = (r.Z * a.X) - (r.X * a.Z);
            cz = (r.X * a.Y) - (r.Y * a.X);

            s = new Point3d(cx, cy, cz);
        }

        /// <summary>
        /// Returns a new point instead of changing the input. A zero-length input gives NaN
        /// components.
        /// </summary>
        public static Point3d Normalize(Point3d pt)
        {
            double length = Math.Sqrt((pt.X * pt.X) + (pt.Y * pt.Y) + (pt.Z * pt.Z));
            return new Point3d(pt.X / length, pt.Y / length, pt.Z / length);
        }

        /// <summary>
        /// Returns a new vector; this one is unchanged.
        /// </summary>
        public Vector Scale(float scaleFactor)
        {
            return new Vector(Values.X * scaleFactor, Values.Y * scaleFactor, Values.Z * scaleFactor);
        }

        public static Vector Min(Vector a, Vector b)
        {
            //Minimum components of two vectors
            float x = (float)Math.Min(a.Values.X, b.Values.X);
            float y = (float)Math.Min(a.Values.Y, b.Values.Y);
            float z = (float)Math.Min(a.Values.Z, b.Values.Z);
            return new Vector(x, y, z);
        }

        public static Vector Max(Vector a, Vector b)
        {
            //Maximum components of two vectors
            float x = (float)Math.Max(a.Values.X, b.Values.X);
            float y = (float)Math.Max(a.Values.Y, b.Values.Y);
            float z = (float)Math.Max(a.Values.Z, b.Values.Z);
            return new Vector(x, y, z);
        }

        public static Vector operator +(Vector a, Vector b)
        {
            return new Vector(
                a.Values.X + b.Values.X,
                a.Values.Y + b.Values.Y,
                a.Values.Z + b.Values.Z);
        }

        public static Vector operator -(Vector a, Vector b)
        {
            return new Vector(a.Values.X - b.Values.X,
                              a.Values.Y - b.Values.Y,
                              a.Values.Z - b.Values.Z);
        }

        public static Vector operator *(Vector a, float d)
        {
            return new Vector(a.Values.X * d, a.Values.Y * d, a.Values.Z * d);
        }

        public static Vector operator /(Vector a, float d)
        {
            return new Vector(a.Values.X / d, a.Values.Y / d, a.Values.Z / d);
        }
    }
}
