namespace BioAssemblyBot.Core.TriangleNet.Algorithm
{
    /// <summary>
    /// Defines the interface for a triangulation algorithm.
    /// </summary>
    public interface ITriangulator
    {
        /// <summary>
        /// Triangulate the vertices of a mesh.
        /// </summary>
        /// <param name="triangleNetMesh">The mesh.</param>
        /// <returns>Returns the number of triangles in the mesh.</returns>
        int Triangulate(TriangleNetMesh triangleNetMesh);
    }
}
