namespace BioAssemblyBot.Core.TriangleNet
{
    /// <summary>
    /// Different node numbering schemes.
    /// </summary>
    public enum NodeNumbering
    {
        /// <summary>
        /// No numbering, nodes are labeled by their hash.
        /// </summary>
        None,
        /// <summary>
        /// Nodes will be numbered according to their order of insertion.
        /// </summary>
        Linear,
        /// <summary>
        /// The Cuthill-McKee algorithm will be used to reorder the nodes.
        /// </summary>
        CuthillMcKee
    }
}
