/*
 * Describes an axis-aligned box by two corner points and tests whether points or other boxes lie
 * inside it, either in 3D or in the XY plane only. Only the two corners are serialized; Center,
 * Size and BoundingBox are recomputed on each read and are excluded from XML. The single-point 3D
 * Contains overload routes through the three-argument Contains, which also reports a per-axis
 * offset from a current position to the bound that was crossed. Bounds are inclusive, and an axis
 * whose Min exceeds its Max admits no point.
 */
using CALBETOR.Core.Geometry;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace BioAssemblyBot.Core.Calibration
{

    [DataContract]
    [Serializable]
    public sealed class CalibrationBoundary
    {
        /// <summary>
        /// XmlSerializer needs a public parameterless constructor; the corners are then filled from
        /// the serialized data.
        /// </summary>
        public CalibrationBoundary()
        {
            MinPoint = new Point3d();
            MaxPoint = new Point3d();
        }

        public CalibrationBoundary(Point3d min, Point3d max)
        {
            MinPoint = min;
            MaxPoint = max;
        }

        [DataMember]
        [XmlElement]
        public Point3d MinPoint { get; set; }

        [DataMember]
        [XmlElement]
        public Point3d MaxPoint { get; set; }

        [XmlIgnore]
        public Point3d Center => new Point3d(MinPoint.X + ((MaxPoint.X - MinPoint.X) / 2),
            MinPoint.Y + ((MaxPoint.Y - MinPoint.Y) / 2),
            MinPoint.Z + ((MaxPoint.Z - MinPoint.Z) / 2));

        [XmlIgnore]
        public Point3d Size => new Point3d(MaxPoint - MinPoint);

        [XmlIgnore]
        public BoundingBox BoundingBox => new BoundingBox(
            MinPoint.X, MinPoint.Y, MinPoint.Z,
            MaxPoint.X, MaxPoint.Y, MaxPoint.Z
            );

        public bool IsDefined
        {
            get
            {
                if (float.IsNaN(MinPoint.X) || float.IsNaN(MinPoint.Y) || float.IsNaN(MinPoint.Z)
                    || float.IsNaN(MaxPoint.X) || float.IsNaN(MaxPoint.Y) || float.IsNaN(MaxPoint.Z))
                {
                    return false;
                }
                else
                {
                    // Both corners must have at least one nonzero coordinate, so a Min of (0,0,0)
                    // leaves the boundary undefined even when Max is set, and any NaN coordinate
                    // also makes it undefined.
                    return ((MinPoint.X != 0 || MinPoint.Y != 0 || MinPoint.Z != 0) && (MaxPoint.X != 0 || MaxPoint.Y != 0 || MaxPoint.Z != 0));
                }
            }
        }

        /// <summary>
        /// A box is contained when both of its corners are, with edges counted as inside.
        /// </summary>
        public bool Contains(CalibrationBoundary boundary)
        {
            return Contains(boundary.MinPoint) && Contains(boundary.MaxPoint);
        }

        public bool Contains2D(CalibrationBoundary boundary)
        {
            // Same corner test with Z ignored.
            return Contains2D(boundary.MinPoint) && Contains2D(boundary.MaxPoint);
        }

        public bool Contains(Point3d destinationPoint)
        {
            // Uses the origin as the current position and discards the offset, keeping only the
            // yes-or-no answer.
            return Contains(new Point3d(), destinationPoint, out Point3d _);
        }

        public bool Contains2D(Point3d destinationPoint)
        {
            var withinX = destinationPoint.X >= MinPoint.X && destinationPoint.X <= MaxPoint.X;
            var withinY = destinationPoint.Y >= MinPoint.Y && destinationPoint.Y <= MaxPoint.Y;
            return withinX && withinY;
        }

        public bool Contains(Point3d currentPoint, Point3d destinationPoint, out Point3d toNearestWithinBoundary)
        {
            // Axes that lie within bounds keep a zero offset.
            toNearestWithinBoundary = new Point3d
            {
                X = 0,
                Y = 0,
                Z = 0
            };

            if (MinPoint == null || MaxPoint == null)
            {
                return false;
            }

            var withinX = destinationPoint.X >= MinPoint.X && destinationPoint.X <= MaxPoint.X;
            var withinY = destinationPoint.Y >= MinPoint.Y && destinationPoint.Y <= MaxPoint.Y;
            var withinZ = destinationPoint.Z >= MinPoint.Z && destinationPoint.Z <= MaxPoint.Z;

            // For each out-of-range axis the offset is the crossed bound minus the current
            // coordinate: with X bounds 10 to 20, current X 5 and destination X 25, the offset X
            // is 20 - 5 = 15.
            if (!withinX)
            {
                if (destinationPoint.X < MinPoint.X)
                {
                    toNearestWithinBoundary.X = MinPoint.X - currentPoint.X;
                }

                if (destinationPoint.X > MaxPoint.X)
                {
                    toNearestWithinBoundary.X = MaxPoint.X - currentPoint.X;
                }
            }

            if (!withinY)
            {
                if (destinationPoint.Y < MinPoint.Y)
                {
                    toNearestWithinBoundary.Y = MinPoint.Y - currentPoint.Y;
                }

                if (destinationPoint.Y > MaxPoint.Y)
                {
                    toNearestWithinBoundary.Y = MaxPoint.Y - currentPoint.Y;
                }
            }

            if (!withinZ)
            {
                if (destinationPoint.Z < MinPoint.Z)
                {
                    toNearestWithinBoundary.Z = MinPoint.Z - currentPoint.Z;
                }

                if (destinationPoint.Z > MaxPoint.Z)
                {
                    toNearestWithinBoundary.Z = MaxPoint.Z - currentPoint.Z;
                }
            }


            return withinX && withinY && withinZ;
        }

        public IEnumerable<Point3d> DistanceToBoundary(Point3d point)
        {
            // Each returned vector has non-negative components on axes where the point is inside:
            // with bounds 0 to 10 and X 3, the X values are 3 and 7.
            var pointToMin = point - MinPoint;
            var pointToMax = MaxPoint - point;

            return new[] { pointToMin, pointToMax };
        }
    }
}
