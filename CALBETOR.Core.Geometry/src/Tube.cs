/*
 * Groups a tube's two end-cap circles with the triangles of its side wall. ToSTL puts cap 1, then
 * the wall, then cap 2 into a fresh list. The triangles themselves are shared, not copied.
 */
using System.Collections.Generic;

namespace CALBETOR.Core.Geometry
{
    public sealed class Tube
    {
        public Circle TubeCap1 { get; }
        public Circle TubeCap2 { get; }
        public List<Triangle> TubeMesh { get; }

        public Tube(Circle tubeCap1, Circle tubeCap2, List<Triangle> tubeMesh)
        {
            TubeCap1 = tubeCap1;
            TubeCap2 = tubeCap2;
            TubeMesh = tubeMesh;
        }

        public List<Triangle> ToSTL()
        {
            var triangles = new List<Triangle>();
            triangles.AddRange(TubeCap1.Mesh);
            triangles.AddRange(TubeMesh);
            triangles.AddRange(TubeCap2.Mesh);

            return triangles;
        }
    }
}
