using CALBETOR.Core.Geometry;
using System;

namespace BioAssemblyBot.Printing {
    [Serializable]
    public class PrintCircle : IPrintFeature {
        public PrintCircle() {
            Id = Guid.NewGuid();
            TopLevelParentId = Guid.Empty;
        }

        public PrintCircle(Point3d c, double r) {
            Id = Guid.NewGuid();
            TopLevelParentId = Guid.Empty;
            Center = c;
            Radius = r;
        }

        public Guid Id { get; set; }
        public Guid TopLevelParentId { get; set; }
        public bool HasParent { get { return TopLevelParentId != Guid.Empty; } }

        public Point3d Center { get; set; }
        public double Radius { get; set; }
        public float PrintAtZ { get { return Center.Z; } }

        public Point3d[] BuildEvenlySpacedPaths(double spacing, double z = 0.0) {
            // With spacing 1 and radius 10 this gives 0.1 rad, so 63 points plus the closing copy.
            var deltaAngle = spacing / Radius;

            var points = new System.Collections.Generic.List<Point3d>();
            var startAngle = 0.0;
            // Adding a "buffer" ensures we don't print an extraneous point where
            // the start and end points are approximately equal due to rounding errors.
            var endAngle = 2 * Math.PI - 0.001;
            for (var c = startAngle; c < endAngle; c += deltaAngle) {
                points.Add(new Point3d(Center.X + (Radius * Math.Cos(c)), Center.Y + (Radius * Math.Sin(c)), z));
            }
            // Make the last point the same as the first because the circle is continuous (complete)
            points.Add(points[0]);

            return points.ToArray();
        }
    }
}
