/*
 * A 3D triangle with vertices a, b and c, a normal n, cached min and max Z, and a pseudo-random
 * id. Its main job is slicing: IntersectPlane cuts the triangle with a horizontal plane at a given
 * Z and returns the two end points of the cut segment, or null. The indexer maps 0, 1 and 2 to the
 * vertices, so the slicing loops can walk edges by index. IsCCW and Reverse test and flip the
 * winding in the XY plane.
 */
using System;

namespace CALBETOR.Core.Geometry
{
    public class Triangle
    {
        public Point3d a;
        public Point3d b;
        public Point3d c;
        public Point3d n;
        /// <summary>
        /// Assigned once per triangle from a pseudo-random sequence, so every read returns the
        /// same id. The fixed seed makes the sequence repeat from run to run.
        /// </summary>
        public ushort Id { get; } = NextId();

        private static ushort NextId()
        {
            lock(_idGenerator)
            {
                return (ushort)_idGenerator.Next();
            }
        }

        /// <summary>
        /// minZ and maxZ start at opposite extremes, so any real Z compared with min or max
        /// replaces them. The vertices stay at their defaults.
        /// </summary>
        public Triangle()
        {
            minZ = double.MaxValue;
            maxZ = double.MinValue;
        }

        /// <summary>
        /// v must hold at least three points, and only the first three are used. minZ and maxZ are
        /// computed once here; the indexer setter and Reverse do not refresh them.
        /// </summary>
        public Triangle(Point3d n, Point3d[] v)
        {
            this.n = n;
            a = v[0];
            b = v[1];
            c = v[2];

            minZ = Math.Min(Math.Min(a.Z, b.Z), c.Z);
            maxZ = Math.Max(Math.Max(a.Z, b.Z), c.Z);
        }

        /// <summary>
        /// Expects twelve values: the normal first, then vertices a, b and c. Indices 5, 8 and 11
        /// are the vertex Z values.
        /// </summary>
        public Triangle(double[] data)
        {
            n = new Point3d(data[0], data[1], data[2]);
            a = new Point3d(data[3], data[4], data[5]);
            b = new Point3d(data[6], data[7], data[8]);
            c = new Point3d(data[9], data[10], data[11]);

            minZ = Math.Min(Math.Min(data[5], data[8]), data[11]);
            maxZ = Math.Max(Math.Max(data[5], data[8]), data[11]);
        }

        public double minZ { get; set; }

        public double maxZ { get; set; }

        public Point3d this[int i]
        {
            get
            {
                switch(i)
                {
                    case 0:
                        return a;
                    case 1:
                        return b;
                    case 2:
                        return c;
                    default:
                        // Indices outside 0 to 2 read as Point3d.InvalidPoint, and the setter
                        // ignores them.
                        return Point3d.InvalidPoint;
                }
            }
            set
            {
                if(i == 0)
                {
                    a = value;
                }
                else if(i == 1)
                {
                    b = value;
                }
                else if(i == 2)
                {
                    c = value;
                }
            }
        }

        public override string ToString()
        {
            return $"{a} {b} {c}";
        }

        private double PlaneDistanceToPoint(Point3d vertex, Point3d planeNormal, double PlaneDistance)
        {
            return vertex.DotProduct(planeNormal) - PlaneDistance;
        }

        /// <summary>
        /// A shoelace sum over the XY edges, equal to minus twice the signed area, so a negative
        /// value means counter-clockwise with Y up. Example: a=(0,0), b=(1,0), c=(0,1) gives 1·0 +
        /// (-1)·1 + 0·1 = -1, so the result is true.
        /// </summary>
        public bool IsCCW()
        {
            var result = 0.0f +
                  (b.X - a.X) * (b.Y + a.Y) +
                  (c.X - b.X) * (c.Y + b.Y) +
                  (a.X - c.X) * (a.Y + c.Y);

            return result < 0.0f;
        }

        /// <summary>
        /// Swapping a and b flips the winding. n, minZ and maxZ are left unchanged.
        /// </summary>
        public void Reverse()
        {
            Point3d tmp = b;
            b = a;
            a = tmp;
        }

        public Point3d[] IntersectPlane(double zLevel)
        {
            //http://stackoverflow.com/questions/3542782/intersect-a-3d-plane-with-a-triangle
            //Eberly - www.geometrictools.com/Documentation/IntersectionPlaneTriangle.pdf
            Point3d normal = Point3d.ZAxis;

            // Vertices exactly on the plane count in neither tally, so a triangle that only
            // touches the plane still reaches the edge tests.
            var upcount = 0;
            var downcount = 0;

            for(var i = 0; i < 3; i++)
            {
                var d = PlaneDistanceToPoint(this[i], normal, zLevel);
                if(d < 0)
                {
                    downcount++;
                }
                else if(d > 0)
                {
                    upcount++;
                }
            }

            // All three vertices lie strictly below or strictly above the plane, so there is no
            // cut.
            if(3 == downcount)
            {
                return null;
            }

            if(3 == upcount)
            {
                return null;
            }

            // Vertex index pairs for edges ab, bc and ca, read two at a time through i << 1 and (i
            // << 1) + 1.
            var idx = new int[]
            {
                0, 1,
                1, 2,
                2, 0
            };

            var edges = new System.Collections.Generic.List<Point3d>();

            for(var i = 0; i < 3; i++)
            {
                var V1 = this[idx[i << 1]];
                var V2 = this[idx[(i << 1) + 1]];

                var d1 = PlaneDistanceToPoint(V1, normal, zLevel);
                var d2 = PlaneDistanceToPoint(V2, normal, zLevel);

                // Opposite signs mean the edge crosses the plane, and d1/(d1-d2) is the fraction
                // of the way from V1. Example: V1.Z=0, V2.Z=10, zLevel=4 gives d1=-4 and d2=6, so
                // the fraction is 0.4 and P lies 40% of the way to V2.
                if(d1 * d2 < 0)
                {
                    //if both sides are opposite
                    double dr2plane = d1 / (d1 - d2);
                    //V1 + dr2plane * (V2 - V1)
                    var diff = (V2 - V1);
                    diff *= dr2plane;
                    Point3d P = V1 + diff;
                    // Z is set to the plane level (cast to float) instead of keeping the
                    // interpolated value. The Exists check then keeps a repeated point out of the
                    // list.
                    P.Z = (float)zLevel;
                    if(!edges.Exists(pt => pt.Equals(P)))
                    {
                        edges.Add(P);
                    }
                }
                else if(d1 == 0f)
                {
                    // A vertex on the plane is added only while fewer than two points are
                    // collected. Each vertex is seen as V1 of one edge and V2 of another, so the
                    // Exists test drops the repeat. Example: if only a is on the plane, it is
                    // added once and the result stays at one point.
                    if(edges.Count < 2)
                    {
                        V1.Z = (float)zLevel;
                        if(!edges.Exists(pt => pt.Equals(V1)))
                        {
                            edges.Add(V1);
                        }
                    }
                }
                else if(d2 == 0f && edges.Count < 2)
                {
                    V2.Z = (float)zLevel;
                    if(!edges.Exists(pt => pt.Equals(V2)))
                    {
                        edges.Add(V2);
                    }
                }
            }

            // Exactly two distinct points form the cut segment; anything else returns null.
            if(edges.Count == 2 && !edges[0].Equals(edges[1]))
            {
                return edges.ToArray();
            }

            return null;
        }

        /// <summary>
        /// Shared by all triangles, and NextId locks on it because Random is not thread-safe.
        /// Casting Next() to ushort keeps only its low 16 bits, so different triangles can get the
        /// same id.
        /// </summary>
        private static readonly Random _idGenerator = new Random(12345);
    }
}
