namespace BioAssemblyBot.Core.TriangleNet.Smoothing
{
    /// <summary>
    /// Defines the interface for a mesh smoother.
    /// </summary>
    public interface ISmoother
    {
        /// <summary>
        /// Smooth the nodes of the given mesh.
        /// </summary>
        void Smooth();
    }
}
