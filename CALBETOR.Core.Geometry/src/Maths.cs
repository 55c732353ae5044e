using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using log4net;

namespace CALBETOR.Core.Geometry
{
    /// <summary>
    /// This class provides some functions to compute tool orientations and to mitigate changes in point tilt along a path
    /// </summary>
    public class Maths
    {
        // Logger object for the class.
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        ///     Determines whether the given orientation is tilted.
        /// </summary>
        /// <param name="orientation">The orientation.</param>
        public static bool IsTilted(PointUVW orientation)
        {
            // Counts as tilted when V is more than 1 from 0 or |W| is more than 1 from 180, so a W
            // of -180 counts as level too.
            return Math.Abs(orientation.V) > 1 || Math.Abs(Math.Abs(orientation.W) - 180) > 1;
        }

        /// <summary>
        /// Derives V from the normal's XZ projection and W from its YZ projection, each measured
        /// against straight down, then clamps them and adds the base rotations. Note that W is
        /// clamped by maximumTiltX and V by maximumTiltY.
        /// </summary>
        public static PointUVW CalculateOrientation(Point3d normal, double u, double maximumTiltX, double maximumTiltY,
            double vRotation, double wRotation)
        {
            var baseVector = new MathNet.Spatial.Euclidean.Vector2D(0, -1);
            var xVector = -(new MathNet.Spatial.Euclidean.Vector2D(normal.X, normal.Z));
            var yVector = -(new MathNet.Spatial.Euclidean.Vector2D(normal.Y, normal.Z));
            var vAngle = baseVector.SignedAngleTo(xVector, true).Degrees;
            // Maps the angle into -180 to 180 so clamping works on signed tilt.
            if (vAngle > 180)
            {
                vAngle -= 360;
            }

            var wAngle = baseVector.SignedAngleTo(yVector, false).Degrees;
            if (wAngle > 180)
            {
                wAngle -= 360;
            }

            if (wAngle > maximumTiltX)
            {
                wAngle = maximumTiltX;
            }

            if (wAngle < -maximumTiltX)
            {
                wAngle = -maximumTiltX;
            }

            if (vAngle > maximumTiltY)
            {
                vAngle = maximumTiltY;
            }

            if (vAngle < -maximumTiltY)
            {
                vAngle = -maximumTiltY;
            }

            return new PointUVW(u, vRotation + vAngle, wRotation + wAngle);
        }

        /// <summary>
        /// Limits how fast the normal may turn per unit of path distance, working outward from the
        /// normal closest to +Z, then inserts points wherever one step still turns more than
        /// maximumTiltChange degrees.
        /// </summary>
        public static void DampenTiltChanges(Point3d[] points, Point3d[] normals,
            out List<Point3d> adjustedPoints, out List<Point3d> adjustedNormals,
            double maximumTiltChange)
        {
            var dampenedCount = 0;

            var vectors = normals.Select(n => new MathNet.Spatial.Euclidean.Vector3D(n.X, n.Y, n.Z)).ToArray();

            var zUnit = new MathNet.Spatial.Euclidean.Vector3D(0, 0, 1);

            // Find the first occurrence of the best vector.  This is important to make sure we properly 
            // handle tube drops and rail steps as separate "problems".
            var closestToZ = double.MaxValue;
            // Stays -1 if normals is empty; the outward loops below then do nothing.
            var bestIndex = -1;
            for (var i = 0; i < vectors.Length; i++)
            {
                var angle = vectors[i].AngleTo(zUnit).Degrees;
                if (angle < closestToZ)
                {
                    closestToZ = angle;
                    bestIndex = i;
                }
            }

            // Forward pass: each next normal is rotated back toward the current one until the turn
            // is at most maximumTiltChange * distance degrees.
            for (var i = bestIndex; i < vectors.Length - 1; i++)
            {
                var current = points[i];
                var next = points[i + 1];
                var distance = next.Distance(current);
                var max = maximumTiltChange * distance;

                var vector = vectors[i];
                var nextVector = vectors[i + 1];
                var angle = vector.AngleTo(nextVector).Degrees;

                // A cross product of zero, from opposite or equal vectors, gives no usable
                // rotation axis.
                if (angle > max)
                {
                    var cross = vector.CrossProduct(nextVector);
                    nextVector = nextVector.Rotate(cross, MathNet.Spatial.Units.Angle.FromDegrees(max - angle));
                    vectors[i + 1] = nextVector;
                    dampenedCount++;
                }
            }

            // Get the vectors before the bestIndex.
            for (var i = bestIndex; i > 0; i--)
            {
                var current = points[i];
                var next = points[i - 1];
                var distance = next.Distance(current);
                var max = maximumTiltChange * distance;

                var vector = vectors[i];
                var nextVector = vectors[i - 1];
                var angle = vector.AngleTo(nextVector).Degrees;

                if (angle > max)
                {
                    var cross = vector.CrossProduct(nextVector);
                    nextVector = nextVector.Rotate(cross, MathNet.Spatial.Units.Angle.FromDegrees(max - angle));
                    vectors[i - 1] = nextVector;
                    dampenedCount++;
                }
            }

            _log.Info($"Reduced {dampenedCount} orientation change angles.");

            dampenedCount = 0;

            adjustedPoints = new List<Point3d>();
            adjustedNormals = new List<Point3d>();

            // Apply the dampened vectors to the normals, interpolating extra points where the change exceeds maximumTiltChange.
            for (var i = 0; i < vectors.Length - 1; i++)
            {
                // Take the first point and normal, then determine if we need to interpolate because there is a large
                // normal angle disparity between the current and next sets.
                adjustedPoints.Add(points[i]);
                // With fewer than two points nothing is output.
                var vector = vectors[i];
                adjustedNormals.Add(new Point3d(vector.X, vector.Y, vector.Z));

                var nextVector = vectors[i + 1];
                var cross = vector.CrossProduct(nextVector);
                var angle = vector.AngleTo(nextVector).Degrees;

                if (angle <= maximumTiltChange)
                {
                    continue;
                }

                var p0 = points[i];
                var p1 = points[i + 1];
                // For a 25 degree turn with a limit of 10 this gives 3 steps of about 8.3 degrees,
                // adding two points. A turn within PointUVW.epsilon of a whole number of limits (as a
                // damped turn over a whole distance is) gets no extra step.
                var steps = (int)Math.Ceiling((angle - PointUVW.epsilon) / maximumTiltChange);
                var step = p1 - p0;
                // Inserted points are placed at unit distances along p0 to p1, not spread across
                // the span.
                step = step / step.Length;
                var angleChange = angle / steps;

                // ReSharper disable once ForCanBeConvertedToForeach
                for (var angleStep = 1; angleStep < steps; angleStep++)
                {
                    adjustedPoints.Add(step * angleStep + p0);
                    nextVector = vector.Rotate(cross, MathNet.Spatial.Units.Angle.FromDegrees(angleChange * angleStep));
                    adjustedNormals.Add(new Point3d(nextVector.X, nextVector.Y, nextVector.Z));
                    dampenedCount++;
                }
            }

            // Add the last point and normal, after any interpolated ones.
            if (vectors.Length > 1)
            {
                adjustedPoints.Add(points[vectors.Length - 1]);
                var lastVector = vectors[vectors.Length - 1];
                adjustedNormals.Add(new Point3d(lastVector.X, lastVector.Y, lastVector.Z));
            }
            _log.Info($"Added {dampenedCount} interpolated points to reduce orientation changes.");
        }

        /// <summary>
        /// Axis-aligned min and max of the points; for tubes, Z is lowered by tipZOffset first. An
        /// empty array returns MaxValue minimums and MinValue maximums.
        /// </summary>
        public static (Point3d Min, Point3d Max) GetSegmentExtents(Point3d[] points, bool isTube, double tipZOffset)
        {
            var xmin = double.MaxValue;
            var ymin = double.MaxValue;
            var zmin = double.MaxValue;
            var xmax = double.MinValue;
            var ymax = double.MinValue;
            var zmax = double.MinValue;

            foreach (var loop in points)
            {
                var z = isTube ? loop.Z - tipZOffset : loop.Z;

                if (loop.X < xmin) xmin = loop.X;
                if (loop.Y < ymin) ymin = loop.Y;
                if (z < zmin) zmin = z;
                if (loop.X > xmax) xmax = loop.X;
                if (loop.Y > ymax) ymax = loop.Y;
                if (z > zmax) zmax = z;
            }

            return (new Point3d(xmin, ymin, zmin), new Point3d(xmax, ymax, zmax));
        }
    }
}
