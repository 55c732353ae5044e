// Stand-in for the Triangle.NET mesher core that part 011 names (TriangleNetMesh, vertices, triangles, input
// geometry, Voronoi regions): only the members its callers use. A mesh holds the vertices, the triangles and the
// segments made from them, bonded to each other by the topology in Topology.cs (Stl flattens a mesh's triangles onto
// a plane; TriangleMeshBuilder bonds input triangles and segments); the meshing algorithms themselves are not here.
using System.Collections.Generic;
using BioAssemblyBot.Core.TriangleNet.Data;
using BioAssemblyBot.Core.TriangleNet.Geometry;

namespace BioAssemblyBot.Core.TriangleNet
{
    public class TriangleNetMesh
    {
        /// <summary>The triangle on the far side of every edge that has no neighbor.</summary>
        public static readonly TTriangle DummyTriangle;

        internal static readonly TriangleNetSegment DummySegment = new TriangleNetSegment();

        static TriangleNetMesh()
        {
            DummyTriangle = new TTriangle(DummySegment);
            for (int i = 0; i < 3; i++)
            {
                DummyTriangle.Neighbors[i].Triangle = DummyTriangle;
            }
        }

        public List<TriangleNetVertex> Vertices { get; } = new List<TriangleNetVertex>();

        /// <summary>Triangles in the order they were made; each one's kxa is its position counted from 1.</summary>
        public List<TTriangle> Triangles { get; } = new List<TTriangle>();

        /// <summary>Segments in the order they were made; each one's kxi is its position counted from 1.</summary>
        public List<TriangleNetSegment> Segments { get; } = new List<TriangleNetSegment>();

        /// <summary>Region points taken over from the input geometry.</summary>
        public List<TriangleNetPoint> Regions { get; } = new List<TriangleNetPoint>();

        public Behavior Behavior { get; } = new Behavior();

        public int InputVertexCount { get; set; }

        public int InputTriangleCount { get; set; }

        public int InputSegmentCount { get; set; }

        /// <summary>Adds a new triangle with no neighbors and no segments and points tri at it.</summary>
        public void MakeTriangle(ref OrientedTriangle tri)
        {
            tri.Triangle = new TTriangle(DummySegment) { kxa = Triangles.Count + 1 };
            tri.Orientation = 0;
            Triangles.Add(tri.Triangle);
        }

        /// <summary>Adds a new segment bonded to no triangle and points seg at it.</summary>
        public void MakeSegment(ref OrientedSegment seg)
        {
            seg.Segment = new TriangleNetSegment { kxi = Segments.Count + 1 };
            seg.Orientation = 0;
            Segments.Add(seg.Segment);
        }

        /// <summary>
        /// Puts a segment on the edge of tri, bonded to the triangles on both sides; an edge that already has one
        /// keeps it, and takes the mark only if it has none.
        /// </summary>
        public void InsertSegment(ref OrientedTriangle tri, int mark)
        {
            OrientedSegment seg = tri.Triangle.Segments[tri.Orientation];
            if (seg.Segment != DummySegment)
            {
                if (seg.Segment.Boundary == 0)
                {
                    seg.Segment.Boundary = mark;
                }
                return;
            }

            OrientedTriangle opposite = default(OrientedTriangle);
            tri.Sym(ref opposite);
            MakeSegment(ref seg);
            // As the builder bonds them, a segment runs against the triangle edge it lies on.
            seg.SetOrg(tri.Dest());
            seg.SetDest(tri.Org());
            seg.SetSegOrg(tri.Dest());
            seg.SetSegDest(tri.Org());
            seg.Segment.Boundary = mark;
            tri.SegBond(ref seg);
            if (opposite.Triangle != DummyTriangle)
            {
                seg.Orientation = 1;
                opposite.SegBond(ref seg);
            }
        }
    }

    /// <summary>Switches that say what a mesh is built from.</summary>
    public class Behavior
    {
        /// <summary>The input holds segments.</summary>
        public bool Poly { get; set; }

        /// <summary>Each input triangle carries its own area limit.</summary>
        public bool VarArea { get; set; }
    }
}

namespace BioAssemblyBot.Core.TriangleNet.Geometry
{
    public class TriangleNetPoint
    {
        public TriangleNetPoint(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }

        public double Y { get; }
    }

    /// <summary>An input triangle: its corners as vertex indices, its region and area limit.</summary>
    public interface ITriangle
    {
        int P0 { get; }
        int P1 { get; }
        int P2 { get; }

        int Region { get; }

        double Area { get; }
    }

    /// <summary>An input segment between two vertices given by index, with its boundary mark.</summary>
    public class Edge
    {
        public Edge(int p0, int p1, int boundary)
        {
            P0 = p0;
            P1 = p1;
            Boundary = boundary;
        }

        public int P0 { get; }

        public int P1 { get; }

        public int Boundary { get; }
    }

    /// <summary>Points, the segments between them by index, and region points a mesh is built from.</summary>
    public class InputGeometry
    {
        public List<TriangleNetPoint> Points { get; } = new List<TriangleNetPoint>();

        public List<Edge> Segments { get; } = new List<Edge>();

        public List<TriangleNetPoint> Regions { get; } = new List<TriangleNetPoint>();
    }
}

namespace BioAssemblyBot.Core.TriangleNet.Data
{
    using BioAssemblyBot.Core.TriangleNet.Geometry;

    public class TriangleNetVertex : TriangleNetPoint
    {
        public TriangleNetVertex(double x, double y) : base(x, y)
        {
        }

        // Numbers the mesh dump writes and compares for each vertex (id, snapshot key, mark).
        public int kxn;
        public int kyp;
        public int kys;
    }
}

namespace BioAssemblyBot.Core.TriangleNet.Tools
{
    using BioAssemblyBot.Core.TriangleNet.Data;
    using BioAssemblyBot.Core.TriangleNet.Geometry;

    /// <summary>The Voronoi cell around one generator point.</summary>
    public class VoronoiRegion
    {
        public VoronoiRegion(TriangleNetVertex generator)
        {
            Generator = generator;
        }

        public TriangleNetVertex Generator { get; }

        public List<TriangleNetPoint> Vertices { get; } = new List<TriangleNetPoint>();
    }
}
