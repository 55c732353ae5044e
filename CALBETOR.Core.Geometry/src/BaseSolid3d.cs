using System.Collections.Generic;

namespace CALBETOR.Core.Geometry
{
    /// <inheritdoc/>
    public class BaseSolid3d : ISolid3d
    {

        /// <summary>
        /// Name of the solid
        /// </summary>
        public string Name { get; set; }
        
        /// <summary>
        /// Used by DrawCAD and every containment test, yet no constructor sets it, so it must be
        /// assigned before those calls.
        /// </summary>
        public BoundingBox Bounds { get; set; }
        /// <summary>
        /// List of triangles associated with the solid 3d object
        /// </summary>
        public List<Triangle> Triangles { get; set; }

        /// <summary>
        /// Creates a basic solid object.
        /// </summary>
        public BaseSolid3d()
        {
            Triangles = new List<Triangle>();
        }

        /// <summary>
        /// Creates a basic solid object
        /// </summary>
        /// <param name="name"></param>
        public BaseSolid3d(string name) : this()
        {
            Name = name;
        }

        /// <inheritdoc/>
        public virtual string DrawCAD()
        {
            // Writes a CAD BOX command from the two opposite corners, relying on Point3d's string
            // form for the coordinate text.
            return string.Format("BOX {0} {1}  \r", Bounds.Min, Bounds.Max);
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
        public virtual bool Contains(BoundingBox box)
        {
            // Despite the name, this tests overlap, not full containment; IsInside is the
            // full-containment test.
            return this.Bounds.Intersects(box);
        }
    }
}
