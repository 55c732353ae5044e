/*
 * An offset in X, Y and Z. Adding it to a Point3d yields a new shifted point. ToString prints
 * three decimals.
 */
namespace CALBETOR.Core.Geometry
{
    public struct Translation3d
    {
        public double X;
        public double Y;
        public double Z;

        public Translation3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public override string ToString()
        {
            return $"{{ X: {X:0.000} Y: {Y:0.000} Z: {Z:0.000} }}";
        }

        public static Point3d operator +(Translation3d tx, Point3d pt)
        {
            return new Point3d(tx.X + pt.X, tx.Y + pt.Y, tx.Z + pt.Z);
        }
    }
}
