/*
 * A single-dot print feature. Each new instance gets a fresh Id and an empty TopLevelParentId, so
 * HasParent starts false until a parent id is assigned.
 */
using CALBETOR.Core.Geometry;
using System;

namespace BioAssemblyBot.Printing {
    [Serializable]
    public class PrintDot : IPrintFeature {
        public PrintDot() {
            Id = Guid.NewGuid();
            TopLevelParentId = Guid.Empty;
        }

        public PrintDot(Point3d pt) {
            Id = Guid.NewGuid();
            TopLevelParentId = Guid.Empty;
            Center = pt;
        }

        public PrintDot(double x, double y, double z) : this(new Point3d(x, y, z)) { }

        public Guid Id { get; set; }
        public Guid TopLevelParentId { get; set; }
        public bool HasParent { get { return TopLevelParentId != Guid.Empty; } }

        public Point3d Center { get; set; }
        public float PrintAtZ { get { return Center.Z; } }

        /// <summary>
        /// Ignores spacing and returns exactly one point at the center's X and Y, placed at the
        /// given z rather than at Center.Z.
        /// </summary>
        public Point3d[] BuildEvenlySpacedPaths(double spacing, double z = 0.0) {
            return new Point3d[] { new Point3d(Center.X, Center.Y, z) };
        }
    }
}
