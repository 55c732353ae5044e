using CALBETOR.Core.Geometry;

namespace BioAssemblyBot.Printing
{
    public static class LineSegmentExtensions
    {
        /// <summary>
        /// The point halfway along the segment.
        /// </summary>
        public static Point3d MiddlePoint(this LineSegment segment) => segment.PointAtPercentage(0.5f);
    }
}
