// Stand-in for the Triangle.NET mesher's topology (part of the mesher core stand-in, see TriangleNetMesh.cs): the
// triangles and segments of a mesh, the oriented handles that walk them, the refinement queue's item and the log,
// with only the members part 011's mesh builder, mesh dump writer and refinement queue use.
using System.Diagnostics;

namespace BioAssemblyBot.Core.TriangleNet.Data
{
    /// <summary>A mesh triangle: three corners, the neighbor across each edge and the segment on each edge.</summary>
    public class TTriangle
    {
        internal readonly TriangleNetVertex[] Corners = new TriangleNetVertex[3];
        internal readonly OrientedTriangle[] Neighbors = new OrientedTriangle[3];
        internal readonly OrientedSegment[] Segments = new OrientedSegment[3];

        internal TTriangle(TriangleNetSegment noSegment)
        {
            for (int i = 0; i < 3; i++)
            {
                Neighbors[i].Triangle = TriangleNetMesh.DummyTriangle;
                Segments[i].Segment = noSegment;
            }
        }

        /// <summary>Id written by the mesh dump (0 for the dummy triangle).</summary>
        public int kxa;

        public int Region { get; set; }

        public double Area { get; set; }

        public TriangleNetVertex GetVertex(int index) => Corners[index];
    }

    /// <summary>A mesh segment: its two ends, the input segment's ends, the triangle on each side and its mark.</summary>
    public class TriangleNetSegment
    {
        internal readonly TriangleNetVertex[] Ends = new TriangleNetVertex[4];
        internal readonly OrientedTriangle[] Triangles = new OrientedTriangle[2];

        /// <summary>Id written by the mesh dump (0 for the dummy segment).</summary>
        public int kxi;

        public int Boundary { get; set; }
    }

    /// <summary>
    /// A triangle seen from one of its edges. With orientation o the edge runs from corner o (Org) to corner o+1
    /// (Dest); corner o+2 is the apex. Neighbors and segments are kept per edge.
    /// </summary>
    public struct OrientedTriangle
    {
        public TTriangle Triangle;
        public int Orientation;

        public TriangleNetVertex Org() => Triangle.Corners[Orientation];

        public TriangleNetVertex Dest() => Triangle.Corners[(Orientation + 1) % 3];

        public TriangleNetVertex Apex() => Triangle.Corners[(Orientation + 2) % 3];

        public void SetOrg(TriangleNetVertex vertex) => Triangle.Corners[Orientation] = vertex;

        public void SetDest(TriangleNetVertex vertex) => Triangle.Corners[(Orientation + 1) % 3] = vertex;

        public void SetApex(TriangleNetVertex vertex) => Triangle.Corners[(Orientation + 2) % 3] = vertex;

        /// <summary>The same triangle seen from the edge that ends at this one's origin.</summary>
        public void Lprev(ref OrientedTriangle result)
        {
            result.Triangle = Triangle;
            result.Orientation = (Orientation + 2) % 3;
        }

        /// <summary>The neighbor across this edge, seen from the same edge.</summary>
        public void Sym(ref OrientedTriangle result)
        {
            result = Triangle.Neighbors[Orientation];
        }

        /// <summary>Makes this triangle and other neighbors across their edges.</summary>
        public void Bond(ref OrientedTriangle other)
        {
            Triangle.Neighbors[Orientation] = other;
            other.Triangle.Neighbors[other.Orientation] = this;
        }

        /// <summary>Puts the segment on this edge and this triangle on that side of the segment.</summary>
        public void SegBond(ref OrientedSegment segment)
        {
            Triangle.Segments[Orientation] = segment;
            segment.Segment.Triangles[segment.Orientation] = this;
        }

        /// <summary>Takes any segment off this edge.</summary>
        public void SegDissolve()
        {
            Triangle.Segments[Orientation].Segment = TriangleNetMesh.DummySegment;
            Triangle.Segments[Orientation].Orientation = 0;
        }
    }

    /// <summary>A segment seen in one of its two directions (orientation 0 or 1).</summary>
    public struct OrientedSegment
    {
        public TriangleNetSegment Segment;
        public int Orientation;

        public TriangleNetVertex Org() => Segment.Ends[Orientation];

        public TriangleNetVertex Dest() => Segment.Ends[1 - Orientation];

        public void SetOrg(TriangleNetVertex vertex) => Segment.Ends[Orientation] = vertex;

        public void SetDest(TriangleNetVertex vertex) => Segment.Ends[1 - Orientation] = vertex;

        /// <summary>Sets the origin of the input segment this one lies on.</summary>
        public void SetSegOrg(TriangleNetVertex vertex) => Segment.Ends[2 + Orientation] = vertex;

        public void SetSegDest(TriangleNetVertex vertex) => Segment.Ends[3 - Orientation] = vertex;
    }

    /// <summary>A bad triangle waiting for refinement: the triangle, its key, its corners and the next item.</summary>
    public class QueueItem
    {
        public OrientedTriangle ako;
        public double akp;
        public TriangleNetVertex aks;
        public TriangleNetVertex akq;
        public TriangleNetVertex akr;
        public QueueItem akt;
    }
}

namespace BioAssemblyBot.Core.TriangleNet.Log
{
    /// <summary>The mesher's log; errors go to the trace listeners.</summary>
    public class SimpleLog
    {
        public static SimpleLog Instance { get; } = new SimpleLog();

        public void Error(string message, string info) => Trace.TraceError("{0}: {1}", info, message);
    }
}
