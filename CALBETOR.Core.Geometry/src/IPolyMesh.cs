/*
 * Exposes a mesh as a settable triangle array plus a triangle count.
 */
namespace CALBETOR.Core.Geometry
{
	public interface IPolyMesh
	{
		Triangle[] Triangles { get; set; }
		int TriangleCount { get; }
	}
}
