/*
 * Maps points between an ideal stage rectangle centred on the origin and four measured corner
 * positions. The constructor pairs each theoretical corner (±width/2, ±depth/2) with its observed
 * counterpart, then warps the origin once to log the calibrated centre. Warp and Unwarp use the
 * same scheme in opposite directions. A point's fractional position along each edge of the source
 * quad is laid along the matching edge of the target quad. The result is where the line joining
 * the front and rear edge points crosses the line joining the left and right edge points.
 */
using System;

using log4net;

using MathNet.Spatial.Euclidean;

namespace CALBETOR.Core.Geometry
{
    /// <summary>
    /// A representation of the four corners of the stage, that encapsulates both the theoretical and observed mappings
    /// so that points can can be appropriately corrected.
    /// </summary>
    public sealed class RectangularStageWarp
    {
        private readonly RectangularStagePoint _rearLeftCorner;
        private readonly RectangularStagePoint _rearRightCorner;
        private readonly RectangularStagePoint _frontLeftCorner;
        private readonly RectangularStagePoint _frontRightCorner;
        private readonly ILog _log = LogManager.GetLogger(typeof(RectangularStageWarp));

        public RectangularStageWarp(
            double stageWidth, double stageDepth,
            Point2D rearLeftCorner,
            Point2D rearRightCorner,
            Point2D frontLeftCorner,
            Point2D frontRightCorner)
        {
            if(stageWidth <= 0)
            {
                throw new ArgumentOutOfRangeException("stageWidth");
            }

            if(stageDepth <= 0)
            {
                throw new ArgumentOutOfRangeException("stageDepth");
            }

            // Rear is +Y, front is -Y and left is -X. With width 400 and depth 300, the
            // theoretical corners are rear-left (-200, 150), rear-right (200, 150), front-left
            // (-200, -150) and front-right (200, -150).
            var theoreticalRearLeftCorner = new Point2D(stageWidth / -2.0, stageDepth / 2.0);
            _rearLeftCorner = new RectangularStagePoint(theoreticalRearLeftCorner, rearLeftCorner);
            var theoreticalRearRightCorner = new Point2D(stageWidth / 2.0, stageDepth / 2.0);
            _rearRightCorner = new RectangularStagePoint(theoreticalRearRightCorner, rearRightCorner);
            var theoreticalFrontLeftCorner = new Point2D(stageWidth / -2.0, stageDepth / -2.0);
            _frontLeftCorner = new RectangularStagePoint(theoreticalFrontLeftCorner, frontLeftCorner);
            var theoreticalFrontRightCorner = new Point2D(stageWidth / 2.0, stageDepth / -2.0);
            _frontRightCorner = new RectangularStagePoint(theoreticalFrontRightCorner, frontRightCorner);

            var origin = new Point2D(0.0, 0.0);
            // Warping the origin runs the full mapping once. Corners that make the interpolated
            // lines parallel therefore throw from the constructor.
            var warpedOrigin = Warp(origin);
            _log.Info($"Calibrated stage center is: {warpedOrigin}");
        }

        public Point2D Warp(Point2D xy)
        {
            // Theoretical edges are axis aligned, so each fraction is a plain coordinate offset
            // over the edge length. X is measured from the left corner across the front or rear
            // edge; Y is measured from the front corner along the left or right edge. Example:
            // with width 400, X = 100 gives (100 - (-200)) / 400 = 0.75. Points outside the
            // rectangle give fractions below 0 or above 1.
            double twAspectRatioOnTheoreticalFrontEdge = (xy.X - _frontLeftCorner.Theoretical.X) / (_frontRightCorner.Theoretical - _frontLeftCorner.Theoretical).Length;
            double twAspectRatioOnTheoreticalRearEdge = (xy.X - _rearLeftCorner.Theoretical.X) / (_rearRightCorner.Theoretical - _rearLeftCorner.Theoretical).Length;
            double twAspectRatioOnTheoreticalLeftEdge = (xy.Y - _frontLeftCorner.Theoretical.Y) / (_rearLeftCorner.Theoretical - _frontLeftCorner.Theoretical).Length;
            double twAspectRatioOnTheoreticalRightEdge = (xy.Y - _frontRightCorner.Theoretical.Y) / (_rearRightCorner.Theoretical - _frontRightCorner.Theoretical).Length;

            // The same fractions are laid along the observed edges. This gives one point on the
            // warped front edge and one on the warped rear edge for the X line, and one point each
            // on the warped left and right edges for the Y line.
            var warpedFrontEdgeStart = _frontLeftCorner.Observed + (_frontRightCorner.Observed - _frontLeftCorner.Observed).ScaleBy(twAspectRatioOnTheoreticalFrontEdge);
            var warpedRearEdgeStart = _rearLeftCorner.Observed + (_rearRightCorner.Observed - _rearLeftCorner.Observed).ScaleBy(twAspectRatioOnTheoreticalRearEdge);
            var warpedLeftEdgeEnd = _frontLeftCorner.Observed + (_rearLeftCorner.Observed - _frontLeftCorner.Observed).ScaleBy(twAspectRatioOnTheoreticalLeftEdge);
            var warpedRightEdgeEnd = _frontRightCorner.Observed + (_rearRightCorner.Observed - _frontRightCorner.Observed).ScaleBy(twAspectRatioOnTheoreticalRightEdge);

            var lineXAxisOnWarped = new Line2D(warpedFrontEdgeStart, warpedRearEdgeStart);
            var lineYAxisOnWarped = new Line2D(warpedLeftEdgeEnd, warpedRightEdgeEnd);
            // IntersectWith yields no value when the two lines are parallel.
            var warpedResult = lineXAxisOnWarped.IntersectWith(lineYAxisOnWarped);

            // A missing intersection is reported as an out-of-range input point.
            if(!warpedResult.HasValue)
            {
                throw new ArgumentOutOfRangeException("xy");
            }

            var pt = warpedResult.GetValueOrDefault();
            return new Point2D(pt.X, pt.Y);
        }

        /// <summary>
        /// Forwards the X and Y of the given point to the coordinate overload.
        /// </summary>
        public Point2D Unwarp(Point2d xy)
        {
            return Unwarp(xy.X, xy.Y);
        }

        public Point2D Unwarp(double x, double y)
        {
            // This is the inverse direction, so the fractions are taken against the observed
            // corners. Only the X offset (or Y offset) from the observed left (or front) corner is
            // divided by the full length of the observed edge.
            double twAspectRatioOnWarpedFrontEdge = (x - _frontLeftCorner.Observed.X) / (_frontRightCorner.Observed - _frontLeftCorner.Observed).Length;
            double twAspectRatioOnWarpedRearEdge = (x - _rearLeftCorner.Observed.X) / (_rearRightCorner.Observed - _rearLeftCorner.Observed).Length;
            double twAspectRatioOnWarpedLeftEdge = (y - _frontLeftCorner.Observed.Y) / (_rearLeftCorner.Observed - _frontLeftCorner.Observed).Length;
            double twAspectRatioOnWarpedRightEdge = (y - _frontRightCorner.Observed.Y) / (_rearRightCorner.Observed - _frontRightCorner.Observed).Length;

            // The fractions are laid along the theoretical edges and intersected exactly as in
            // Warp.
            var unwarpedFrontEdgeStart = _frontLeftCorner.Theoretical + (_frontRightCorner.Theoretical - _frontLeftCorner.Theoretical).ScaleBy(twAspectRatioOnWarpedFrontEdge);
            var unwarpedRearEdgeStart = _rearLeftCorner.Theoretical + (_rearRightCorner.Theoretical - _rearLeftCorner.Theoretical).ScaleBy(twAspectRatioOnWarpedRearEdge);
            var unwarpedLeftEdgeEnd = _frontLeftCorner.Theoretical + (_rearLeftCorner.Theoretical - _frontLeftCorner.Theoretical).ScaleBy(twAspectRatioOnWarpedLeftEdge);
            var unwarpedRightEdgeEnd = _frontRightCorner.Theoretical + (_rearRightCorner.Theoretical - _frontRightCorner.Theoretical).ScaleBy(twAspectRatioOnWarpedRightEdge);

            var lineXAxisOnWarped = new Line2D(unwarpedFrontEdgeStart, unwarpedRearEdgeStart);
            var lineYAxisOnWarped = new Line2D(unwarpedLeftEdgeEnd, unwarpedRightEdgeEnd);
            var unwarpedResult = lineXAxisOnWarped.IntersectWith(lineYAxisOnWarped);

            if(!unwarpedResult.HasValue)
            {
                throw new ArgumentOutOfRangeException("x, y");
            }

            var pt = unwarpedResult.GetValueOrDefault();
            return new Point2D(pt.X, pt.Y);
        }
    }
}
