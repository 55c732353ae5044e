/*
 * Simplifies a polyline of SixAxisPoint with the Ramer–Douglas–Peucker scheme, measuring distances
 * in the XY plane only. Decimate finds the interior point farthest from the chord between the
 * endpoints, splits there and recurses while that distance exceeds the threshold; otherwise it
 * keeps just the endpoints.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CALBETOR.Core.Geometry
{
    public static class CurveDecimation
    {
        private static double PointToPointDistance(Point3d point1, Point3d point2)
        {
            // Z is ignored, so (0,0,5) to (3,4,0) gives 5.
            return Math.Sqrt(Math.Pow(point2.X - point1.X, 2) + Math.Pow(point2.Y - point1.Y, 2));
        }


        private static double PointLineSegmentDistance(SixAxisPoint point, SixAxisPoint lineStart, SixAxisPoint lineEnd)
        {
            double lineSegmentLengthSquared = Math.Pow(lineEnd.XYZ.X - lineStart.XYZ.X, 2) + Math.Pow(lineEnd.XYZ.Y - lineStart.XYZ.Y, 2);

            // Start and end share XY, so the projection would divide by zero; use plain point
            // distance instead.
            if (lineSegmentLengthSquared == 0)
            {
                return PointToPointDistance(point.XYZ, lineStart.XYZ);
            }

            double t = ((point.XYZ.X - lineStart.XYZ.X) * (lineEnd.XYZ.X - lineStart.XYZ.X) +
                        (point.XYZ.Y - lineStart.XYZ.Y) * (lineEnd.XYZ.Y - lineStart.XYZ.Y)) / lineSegmentLengthSquared;
            // Clamping keeps the projection on the segment, e.g. t = 1.5 becomes 1, the segment
            // end.
            t = Math.Max(0, Math.Min(1, t));

            Point3d projection = new Point3d(lineStart.XYZ.X + t * (lineEnd.XYZ.X - lineStart.XYZ.X),
                                   lineStart.XYZ.Y + t * (lineEnd.XYZ.Y - lineStart.XYZ.Y), 0);

            return PointToPointDistance(point.XYZ, projection);
        }


        private static int FindFarthestPointIndex(List<SixAxisPoint> polyline, int startIndex, int endIndex, double threshold, out double maxDistance)
        {
            maxDistance = -1;
            int maxIndex = -1;

            // Only interior points are scanned; with none, the method returns -1 and maxDistance
            // stays -1.
            for (int i = startIndex + 1; i < endIndex; i++)
            {
                double dist = PointLineSegmentDistance(polyline[i], polyline[startIndex], polyline[endIndex]);
                if (dist > maxDistance)
                {
                    maxDistance = dist;
                    maxIndex = i;
                }
            }

            return maxIndex;
        }


        public static List<SixAxisPoint> Decimate(List<SixAxisPoint> polyline, double threshold)
        {
            // Fewer than three points are returned as the same list instance.
            if (polyline == null || polyline.Count < 3)
            {
                return polyline;
            }


            var index = FindFarthestPointIndex(polyline, 0, polyline.Count - 1, threshold, out var dist);
            if (dist > threshold)
            {
                // Both ranges include the split point, so it is dropped from the right result
                // below to avoid a duplicate.
                var leftSegment = Decimate(polyline.GetRange(0, index + 1), threshold);
                var rightSegment = Decimate(polyline.GetRange(index, polyline.Count - index), threshold);

                var result = new List<SixAxisPoint>(leftSegment);
                result.AddRange(rightSegment.GetRange(1, rightSegment.Count - 1));
                return result;
            }

            return new List<SixAxisPoint>
        {
            polyline[0],
            polyline[polyline.Count - 1]
        };
        }

    }
}
