/*
 * Links two polyline endpoints. Setting A and then B fills in the pair's squared 2D distance. Used
 * starts out false.
 */
namespace CALBETOR.Core.Geometry.Polyline
{
    public class Connection
    {
        public ConnectionPoints Points;
        public bool Used;

        public Connection(ConnectionPoint point1, ConnectionPoint point2)
        {
            Points.A = point1;
            Points.B = point2;
            Used = false;
        }
    }
}
