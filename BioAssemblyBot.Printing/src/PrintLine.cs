using System;
using System.Collections.Generic;
using CALBETOR.Core.Geometry;

namespace BioAssemblyBot.Printing
{
    [Serializable()]
    public class PrintLine : IPrintFeature
    {
        public PrintLine()
        {
            this.Id = Guid.NewGuid();
            this.TopLevelParentId = Guid.Empty;
        }

        public PrintLine(Point3d p0, Point3d p1)
        {
            this.Id = Guid.NewGuid();
            this.TopLevelParentId = Guid.Empty;
            this.StartPoint = p0;
            this.EndPoint = p1;
        }

        public Guid Id { get; set; }
        public Guid TopLevelParentId { get; set; }

        public bool HasParent => this.TopLevelParentId != Guid.Empty;
        public Point3d StartPoint { get; set; }
        public Point3d EndPoint { get; set; }

        public double Length => (this.EndPoint - this.StartPoint).Length;

        // direction of the line projected onto the XY plane
        public double AngleXY => Math.Atan2(this.EndPoint.Y - this.StartPoint.Y, this.EndPoint.X - this.StartPoint.X);

        /// <summary>
        /// The line prints at the higher of its two end heights.
        /// </summary>
        public float PrintAtZ => this.StartPoint.Z > this.EndPoint.Z ? this.StartPoint.Z : this.EndPoint.Z;

        public Point3d[] BuildEvenlySpacedPaths(double spacing, double z = 0)
        {
            // The distance is measured in the XY plane, matching how the generated points
            // advance along AngleXY.
            var dx = this.EndPoint.X - this.StartPoint.X;
            var dy = this.EndPoint.Y - this.StartPoint.Y;
            var dist = Math.Sqrt(dx * dx + dy * dy);
            //if the distance is not more than the spacing provided we return one point at each end of this line segment
            if (dist > spacing)
            {
                var path = new List<Point3d>();
                // The step is rounded so that it divides the length evenly. For example, a length
                // of 10 with a spacing of 3 gives 4 steps of 2.5.
                var segments = Math.Ceiling(dist / spacing);
                var stepSize = dist / segments;

                var angleXY = AngleXY;
                var cos = Math.Cos(angleXY);
                var sin = Math.Sin(angleXY);
                // The points are placed by step index, so the last point always lands at the
                // end of the line.
                for (var i = 0; i <= segments; i++)
                {
                    var d = i * stepSize;
                    path.Add(new Point3d(this.StartPoint.X + d * cos, this.StartPoint.Y + d * sin, z));
                }

                return path.ToArray();
            }

            // A line no longer than the spacing, including one of zero length, always yields
            // exactly its two end points at height z.
            return new Point3d[]
            {
                new Point3d(this.StartPoint.X, this.StartPoint.Y, z),
                new Point3d(this.EndPoint.X, this.EndPoint.Y, z)
            };
        }
    }
}
