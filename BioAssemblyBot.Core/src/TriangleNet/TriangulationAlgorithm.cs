namespace BioAssemblyBot.Core.TriangleNet
{
    /// <summary>
    /// Different triangulation algorithms.
    /// </summary>
    public enum TriangulationAlgorithm
    {
        /// <summary>
        /// Dwyer's divide-and-conquer algorithm.
        /// </summary>
        Dwyer = 0,

        /// <summary>
        /// Incremental insertion algorithm.
        /// </summary>
        Incremental = 1,

        /// <summary>
        /// Fortune's sweep-line algorithm.
        /// </summary>
        SweepLine = 2
    }
}
