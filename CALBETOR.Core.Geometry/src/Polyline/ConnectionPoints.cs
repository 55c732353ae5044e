/*
 * Holds two connection points and keeps their squared XY distance current. Each setter recomputes
 * it, but only once both ends are non-null. After setting only A, the distance keeps its previous
 * value, which is zero for a fresh struct.
 */
namespace CALBETOR.Core.Geometry.Polyline
{
    public struct ConnectionPoints
    {
        private ConnectionPoint _a;
        private ConnectionPoint _b;
        public double DistanceSquared2D;

        public ConnectionPoint A
        {
            get
            {
                return _a;
            }
            set
            {
                _a = value;
                CalculateDistanceSquared2D();
            }
        }

        public ConnectionPoint B
        {
            get
            {
                return _b;
            }
            set
            {
                _b = value;
                CalculateDistanceSquared2D();
            }
        }

        private void CalculateDistanceSquared2D()
        {
            if(A != null && B != null)
            {
                DistanceSquared2D = A.Point.DistanceSqr2d(B.Point);
            }
        }
    }
}
