using System.Collections.Generic;

namespace CALBETOR.Core.Geometry
{
    /// <summary>
    /// Class to hold information about a planar circle.
    /// </summary>
    public sealed class Circle
    {
        /// <summary>
        /// The Origin of the circle.
        /// </summary>
        public Point3d OriginPoint { get; }
        /// <summary>
        /// The radius of the circle.
        /// </summary>
        public double Radius { get; }
        /// <summary>
        /// A list of triangles, if needed, to mesh a circle.
        /// </summary>
        public List<Triangle> Mesh { get; }

        public List<Point3d> CircumferencePoints { get; private set; }
        /// <summary>
        /// Creates a new planar circle.
        /// </summary>
        /// <param name="origin">Origin of the circle</param>
        /// <param name="radius">Radius of the circle</param>
        /// <param name="orthoR">Orthogonalized unit vector one.</param>
        /// <param name="orthoS">Orthogonalized unit vector two.</param>
        public Circle(Point3d origin, double radius, Point3d orthoR, Point3d orthoS)
        {
            OriginPoint = origin;
            Radius = radius;
            Mesh = new List<Triangle>();
            CircumferencePoints = new List<Point3d>();
            CalculateCircumferencePoints(orthoR, orthoS);
        }
        /// <summary>
        /// Builds the mesh triangles and the circumference points of the circle.
        /// </summary>
        /// <param name="r">Orthogonalized unit vector one.</param>
        /// <param name="s">Orthogonalized unit vector two.</param>
        private void CalculateCircumferencePoints(Point3d r, Point3d s)
        {
            // Divides the full turn into 36 steps of 10 degrees each.
            var pi2 = 2 * System.Math.PI;
            var dA = (pi2 / 36d);
            // Normalizing lets the radius alone set the circle size even when the inputs are not
            // unit length.
            r = Vector.Normalize(r);
            s = Vector.Normalize(s);

            // Counting whole steps keeps floating-point accumulation of dA from adding a 37th
            // sliver step.
            for (var i = 0; i < 36; i++)
            {
                var theta = i * dA;
                var c0X = OriginPoint.X + (Radius * System.Math.Cos(theta) * r.X) + (Radius * System.Math.Sin(theta) * s.X);
                var c0Y = OriginPoint.Y + (Radius * System.Math.Cos(theta) * r.Y) + (Radius * System.Math.Sin(theta) * s.Y);
                var c0Z = OriginPoint.Z + (Radius * System.Math.Cos(theta) * r.Z) + (Radius * System.Math.Sin(theta) * s.Z);

                var c1X = OriginPoint.X + (Radius * System.Math.Cos(theta + dA) * r.X) + (Radius * System.Math.Sin(theta + dA) * s.X);
                var c1Y = OriginPoint.Y + (Radius * System.Math.Cos(theta + dA) * r.Y) + (Radius * System.Math.Sin(theta + dA) * s.Y);
                var c1Z = OriginPoint.Z + (Radius * System.Math.Cos(theta + dA) * r.Z) + (Radius * System.Math.Sin(theta + dA) * s.Z);

                // Unit direction from the origin toward the segment's start, stored with the
                // triangle.
                var X = r.X * System.Math.Cos(theta) + s.X * System.Math.Sin(theta);
                var Y = r.Y * System.Math.Cos(theta) + s.Y * System.Math.Sin(theta);
                var Z = r.Z * System.Math.Cos(theta) + s.Z * System.Math.Sin(theta);


                // Each fan triangle joins this step's rim point, the center and the next rim
                // point.
                Point3d[] arr = {
                    new Point3d(c0X,c0Y,c0Z),
                    OriginPoint,
                    new Point3d(c1X,c1Y,c1Z)
                };
                this.Mesh.Add(new Triangle(new Point3d(X, Y, Z), arr));
                // Stores the end point of each step, so the list starts at 10 degrees and ends
                // back at the 0 degree point.
                this.CircumferencePoints.Add(new Point3d(c1X, c1Y, c1Z));
            }
        }
    }

}
