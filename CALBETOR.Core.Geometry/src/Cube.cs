using System.Collections.Generic;

namespace CALBETOR.Core.Geometry
{
    /// <summary>
    /// Its size comes from its bounds, so a box of unequal sides is also possible.
    /// </summary>
    public class Cube : ISolid3d
    {
        /// <inheritdoc/>
        public string Name { get; set; }
        /// <inheritdoc/>
        public BoundingBox Bounds { get; set; }
        /// <inheritdoc/>
        public List<Triangle> Triangles { get; set; }
        /// <inheritdoc/>
        public Cube()
        {
            Triangles = new List<Triangle>();
        }
        /// <inheritdoc/>
        public Cube(string name) : this()
        {
            this.Name = name;
        }
        /// <summary>
        /// The Min and Max essentially become the origin and the size is its extent and the center point.
        /// </summary>
        /// <param name="min">Origin of the shape.</param>
        /// <param name="max">Max extent of the shape</param>
        public Cube(Point3d min, Point3d max) : this()
        {
            Bounds = new BoundingBox(min.X, min.Y, min.Z, max.X, max.Y, max.Z);
        }
        /// <summary>
        /// Creates a cube based on the inputs
        /// </summary>
        /// <param name="Cx">Center X</param>
        /// <param name="Cy">Center Y</param>
        /// <param name="Cz">Center Z</param>
        /// <param name="r">all directions</param>
        public Cube(double Cx, double Cy, double Cz, double r) : this()
        {
            // r is the full edge length, not a half-width; e.g. r 2 spans from Cx-1 to Cx+1.
            Bounds = new BoundingBox(new Point3d(Cx, Cy, Cz), new Point3d(r, r, r));
        }
        /// <inheritdoc/>
        public virtual bool IsInside(BoundingBox node)
        {
            return Bounds.Contains(node);
        }
        /// <inheritdoc/>
        public virtual bool Contains(Point3d pt)
        {
            return this.Bounds.Contains(pt);
        }

        /// <inheritdoc/>
        public string DrawCAD()
        {
            return string.Format("BOX {0} {1}  \r",Bounds.Min, Bounds.Max);
        }

        /// <inheritdoc/>
        public virtual bool Contains(BoundingBox box)
        {
            return this.Bounds.Intersects(box);
        }
    }
}
