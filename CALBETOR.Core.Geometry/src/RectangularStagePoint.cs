/*
 * Pairs a theoretical and an observed MathNet 2D point, both set once at construction and
 * read-only afterwards.
 */
using MathNet.Spatial.Euclidean;

namespace CALBETOR.Core.Geometry
{
    public sealed class RectangularStagePoint
    {
        public Point2D Theoretical { get; }

        public Point2D Observed { get; }

        public RectangularStagePoint(Point2D theoretical, Point2D observed)
        {
            Theoretical = theoretical;
            Observed = observed;
        }
    }    
}
