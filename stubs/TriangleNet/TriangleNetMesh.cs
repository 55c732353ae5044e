// Stand-in for the Triangle.NET mesher core that part 011 names (TriangleNetMesh, vertices, triangles, input
// geometry, Voronoi regions): only the members its callers use. A mesh holds the vertices and the triangles made
// from them (Stl flattens a mesh's triangles onto a plane); the meshing algorithms themselves are not here.
using System.Collections.Generic;
using BioAssemblyBot.Core.TriangleNet.Data;
using BioAssemblyBot.Core.TriangleNet.Geometry;

namespace BioAssemblyBot.Core.TriangleNet
{
    public class TriangleNetMesh
    {
        public List<TriangleNetVertex> Vertices { get; } = new List<TriangleNetVertex>();

        public List<ITriangle> Triangles { get; } = new List<ITriangle>();

        /// <summary>Adds the triangle with the given vertex indices.</summary>
        public ITriangle AddTriangle(int p0, int p1, int p2)
        {
            var triangle = new MeshTriangle(this, p0, p1, p2);
            Triangles.Add(triangle);
            return triangle;
        }

        private sealed class MeshTriangle : ITriangle
        {
            private readonly TriangleNetMesh _mesh;
            private readonly int[] _corners;

            public MeshTriangle(TriangleNetMesh mesh, int p0, int p1, int p2)
            {
                _mesh = mesh;
                _corners = new[] { p0, p1, p2 };
            }

            public int P0 => _corners[0];
            public int P1 => _corners[1];
            public int P2 => _corners[2];

            public TriangleNetVertex GetVertex(int index) => _mesh.Vertices[_corners[index]];
        }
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

    public interface ITriangle
    {
        int P0 { get; }
        int P1 { get; }
        int P2 { get; }

        BioAssemblyBot.Core.TriangleNet.Data.TriangleNetVertex GetVertex(int index);
    }

    /// <summary>Points (and the segments between them by index) a mesh is built from.</summary>
    public class InputGeometry
    {
        public List<TriangleNetPoint> Points { get; } = new List<TriangleNetPoint>();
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
