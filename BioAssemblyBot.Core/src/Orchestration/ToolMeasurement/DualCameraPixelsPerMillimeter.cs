using CALBETOR.Core.Geometry;

namespace BioAssemblyBot.Core.Orchestration.ToolMeasurement
{
    /// <summary>
    /// Pixels-per-millimeter scale for the two tool-sensor cameras. Each is stored as a Point3d.
    /// </summary>
    public class DualCameraPixelsPerMillimeter
    {
        /// <summary>
        /// Pixels per millimeter of the snapshot image in camera1's frame of reference.
        /// </summary>
        public Point3d CameraX;
        /// <summary>
        /// Pixels per millimeter of the snapshot image in camera2's frame of reference.
        /// </summary>
        public Point3d CameraY;
    }
}
