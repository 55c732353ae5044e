/*
 * Holds one end of a polyline. The point is read once, at construction, from the polyline's start
 * or its end, chosen by isStart.
 */
namespace CALBETOR.Core.Geometry.Polyline
{
    public sealed class ConnectionPoint
    {
        public Polyline Polyline { get; }
        public Point3d Point { get; }
        public bool IsStart;

        public ConnectionPoint(Polyline polyline, bool isStart)
        {
            Polyline = polyline;
            Point = isStart ? polyline.StartPoint() : polyline.EndPoint();
            IsStart = isStart;
        }
    }
}
