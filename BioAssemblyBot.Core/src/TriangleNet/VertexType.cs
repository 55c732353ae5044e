namespace BioAssemblyBot.Core.TriangleNet
{
    /// <summary>
    /// Possible types of vertices.
    /// </summary>
    public enum VertexType
    {
        /// <summary>
        /// A default input vertex.
        /// </summary>
        InputVertex,
        /// <summary>
        /// A vertex, that is located on a segment.
        /// </summary>
        SegmentVertex,
        /// <summary>
        /// A free vertex, that was inserted by the algorithm.
        /// </summary>
        FreeVertex,
        /// <summary>
        /// A vertex that was removed from the mesh.
        /// </summary>
        DeadVertex,
        /// <summary>
        /// A vertex that was killed by the triangulation process.
        /// </summary>
        UndeadVertex,
    }
}
