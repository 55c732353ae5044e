/*
 * Models a circular arc as a print feature and turns it into points spaced by arc length at a
 * chosen height. PrintAtZ reports Center.Z, while the generated points use the z argument instead.
 */
using CALBETOR.Core.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BioAssemblyBot.Printing {
    [Serializable]
    public class PrintArc : IPrintFeature {
        public PrintArc() {
            Id = Guid.NewGuid();
            TopLevelParentId = Guid.Empty;
        }

        public PrintArc(Point3d c, double r, double sAngle, double eAngle) {
            Id = Guid.NewGuid();
            TopLevelParentId = Guid.Empty;
            Center = c;
            Radius = r;
            StartAngle = sAngle;
            EndAngle = eAngle;
        }

        public Guid Id { get; set; }
        public Guid TopLevelParentId { get; set; }
        public bool HasParent { get { return TopLevelParentId != Guid.Empty; } }

        public Point3d Center { get; set; }
        public double Radius { get; set; }
        public double StartAngle { get; set; } // radians CCW of X-axis
        public double EndAngle { get; set; } // radians CCW of X-axis
        public float PrintAtZ { get { return Center.Z; } }
        

        public Point3d[] BuildEvenlySpacedPaths(double spacing, double z = 0.0) {
            // Arc length is Radius times angle, so the angular step is spacing over Radius; for
            // example, spacing 1 and Radius 10 give 0.1 rad.
            var deltaAngle = spacing / Radius;
            var points = new List<Point3d>();
            var startAngle = 0.0;
            var endAngle = 0.0;
            // If there's no circumferential distance between the start and end points, don't print a spurious point.
            var buffer = 0.001;
            // Counter-clockwise case: samples from StartAngle up to just short of EndAngle, then
            // adds the exact end point unless the last sample is within 0.001 of it in 2D. A span
            // of 0.001 rad or less adds no samples, so reading the last point throws.
            if (EndAngle > StartAngle) {
                startAngle = StartAngle;
                // Deal with rounding errors:
                endAngle = EndAngle - buffer;
                for (var c = startAngle; c < endAngle; c += deltaAngle) {
                    points.Add(new Point3d(Center.X + (Radius * Math.Cos(c)), Center.Y + (Radius * Math.Sin(c)), z));
                }
                var endPoint = new Point3d(Center.X + (Radius * Math.Cos(EndAngle)), Center.Y + (Radius * Math.Sin(EndAngle)), z);
                if ((points[points.Count - 1] - endPoint).Length2D > buffer) {
                    points.Add(endPoint);
                }
            } else {
                // Otherwise sampling starts at EndAngle and steps clockwise down toward StartAngle
                // minus 2π, finishing at StartAngle, so the points run from end to start. For
                // StartAngle π/2 and EndAngle 0 it goes 0, −0.1, … to about −3π/2. Equal angles
                // give a full circle.
                startAngle = EndAngle;
                // Deal with rounding errors:
                endAngle = StartAngle - 2 * Math.PI + buffer;
                for (var c = startAngle; c > endAngle; c -= deltaAngle) {
                    points.Add(new Point3d(Center.X + (Radius * Math.Cos(c)), Center.Y + (Radius * Math.Sin(c)), z));
                }
                var endPoint = new Point3d(Center.X + (Radius * Math.Cos(StartAngle)), Center.Y + (Radius * Math.Sin(StartAngle)), z);
                if ((points[points.Count - 1] - endPoint).Length2D > buffer) {
                    points.Add(endPoint);
                }
            }
            

            return points.ToArray();
        }
    }
}
