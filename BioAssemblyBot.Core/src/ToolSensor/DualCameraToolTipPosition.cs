/*
 * A tool tip's 2-D point on each axis camera, with one visibility flag per axis: visible needs
 * either flag, measurable needs both.
 */
using MathNet.Spatial.Euclidean;

namespace BioAssemblyBot.Core.ToolSensor
{
    public struct DualCameraToolTipPosition
    {
        public bool IsVisibleOnXAxis;
        public bool IsVisibleOnYAxis;

        public Point2D XAxis;
        public Point2D YAxis;

        public bool IsVisible => IsVisibleOnXAxis || IsVisibleOnYAxis;

        public bool IsMeasurable => IsVisibleOnXAxis && IsVisibleOnYAxis;
    }
}
