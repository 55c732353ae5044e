/*
 * Holds an integer number and six double values, all readonly and set once by the constructor, so
 * an instance cannot change after it is built.
 */
namespace CALBETOR.Core.Geometry
{
    public class LocalDefinition
    {
        public readonly int Number;
        public readonly double X;
        public readonly double Y;
        public readonly double Z;
        public readonly double U;
        public readonly double V;
        public readonly double W;

        public LocalDefinition(int number, double x, double y, double z, double u, double v, double w)
        {
            Number = number;
            X = x;
            Y = y;
            Z = z;
            U = u;
            V = v;
            W = w;
        }
    }
}
