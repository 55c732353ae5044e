/*
 * Builds evenly spaced points on a circle in the plane of the center's Z height. A negative count
 * or radius is made positive, and a zero count throws.
 */
using System;
using System.Collections.Generic;

using CALBETOR.Core.Geometry;

internal static class CircleGenerator
{
    public static List<Point3d> CirclePoints(Point3d center, float radius, int pointCount)
    {
        if (pointCount == 0)
        {
            throw new NotSupportedException("Point count must not be zero");
        }

        pointCount = Math.Abs(pointCount);
        radius = Math.Abs(radius);
        var points = new List<Point3d>();
        for (var i = 0; i < pointCount; i++)
        {
            // Point i sits at angle 2πi/n measured from +Y toward +X; n=4 and r=1 around the
            // origin give (0,1), (1,0), (0,-1), (-1,0).
            var x = center.X + radius * Math.Sin(i * 2 * Math.PI / pointCount);
            var y = center.Y + radius * Math.Cos(i * 2 * Math.PI / pointCount);
            float z = center.Z;
            points.Add(new Point3d(x, y, (double)z));
        }

        return points;
    }
}
