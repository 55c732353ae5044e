/*
 * Describes a segment by two vertex indices and a boundary marker, with index lookups for its
 * vertices and triangles.
 */
using BioAssemblyBot.Core.TriangleNet.Data;

namespace BioAssemblyBot.Core.TriangleNet.Geometry
{
    public interface ISegment
    {
        int P0 { get; }
        int P1 { get; }

        int Boundary { get; }

        TriangleNetVertex GetVertex(int index);
        ITriangle GetTriangle(int index);
    }
}
