using System.Runtime.Serialization;

namespace CALBETOR.Core.Geometry
{
    /// <summary>
    /// box calculated using 2 3D points.
    /// </summary>
    [DataContract()]
    public class BoundingBox
    {
        /// <summary>
        /// Backing field for <see cref="Center"/>
        /// </summary>
        [DataMember()]
        private Point3d _center;
        /// <summary>
        /// 3D point determining the center of the box.
        /// </summary>
        public Point3d Center
        {
            // Min and Max are derived from Center and Size, so setting either one recomputes both
            // corners.
            get => _center;
            set
            {
                _center = value;
                this.Update();
            }
        }

        /// <summary>
        /// Backing field for <see cref="Size"/>
        /// </summary>
        [DataMember()]
        private Point3d _size;
        /// <summary>
        /// the size of each dimension of the box
        /// </summary>
        public Point3d Size
        {
            get => _size;
            set
            {
                _size = value;
                this.Update();

            }
        }

        /// <summary>
        /// 3D point consisting of the most negative values in the dataset
        /// </summary>
        [DataMember()]
        public Point3d Min { get; set; }
        /// <summary>
        /// 3D point consisting of the most positive values in the dataset
        /// </summary>
        [DataMember()]
        public Point3d Max { get; set; }
        public double AreaXY
        {
            get
            {
                // Uses the size, not the corners, so a directly edited Min or Max is not reflected
                // here.
                return _size.X * _size.Y;
            }
        }
        public double AreaXYZ
        {
            get
            {
                return _size.X * _size.Y * _size.Z;
            }
        }
        public BoundingBox()
        { }
        public BoundingBox(float xMin, float yMin, float zMin, float xMax, float yMax, float zMax)
        {
            // Stores center and half-extent form, e.g. x from 2 to 6 gives center 4 and size 4,
            // and Update then restores Min 2 and Max 6.
            _center = new Point3d((xMax + xMin) / 2d, (yMax + yMin) / 2d, (zMax + zMin) / 2d);
            _size = new Point3d(xMax - xMin, yMax - yMin, zMax - zMin);
            Update();
        }
        public BoundingBox(double xMin, double yMin, double zMin, double xMax, double yMax, double zMax)
        {
            _center = new Point3d((xMax + xMin) / 2, (yMax + yMin) / 2, (zMax + zMin) / 2);
            _size = new Point3d(xMax - xMin, yMax - yMin, zMax - zMin);
            Update();
        }
        public BoundingBox(Point3d center, Point3d size)
        {
            this._center = center;
            this._size = size;
            Update();
        }

        private void Update()
        {
            // A default-constructed box has a null size, so Min and Max stay unset until Size is
            // assigned.
            if(_size == null)
            {
                return;
            }
            // Corners lie half a size from the center on each axis, e.g. center 4 with size 4
            // gives 2 and 6.
            var hSize = this._size / 2d;
            this.Min = this._center - hSize;
            this.Max = this._center + hSize;
        }
        /// <summary>
        /// Determines if 2 boundingboxes intersect eachother at any point.
        /// </summary>
        /// <param name="area">The box we are checking against, using our bounding box</param>
        /// <returns>True if any part of the checked box overlaps our box on all three axes, touching included.
        /// </returns>
        public bool Intersects(BoundingBox area)
        {
            // Comparisons are inclusive, so boxes that only share a face or an edge count as
            // intersecting.
            return (Max.X >= area.Min.X && Min.X <= area.Max.X) &&
                (Max.Y >= area.Min.Y && Min.Y <= area.Max.Y) &&
                (Max.Z >= area.Min.Z && Min.Z <= area.Max.Z);
        }

        /// <summary>
        /// Checks if a cube is inside our cube.
        /// </summary>
        /// <param name="cube">the cube to check against</param>
        /// <returns>false if the area IS NOT in our cube, True if it is, checked on all three axes.</returns>
        public bool Contains(BoundingBox cube)
        {
            // The other box may touch our faces and still count as inside.
            return (Min.X <= cube.Min.X && Max.X >= cube.Max.X) &&
                (Min.Y <= cube.Min.Y && Max.Y >= cube.Max.Y) &&
                (Min.Z <= cube.Min.Z && Max.Z >= cube.Max.Z);
        }
        /// <summary>
        /// Combines 2 boxes together to create a larger one enclosing both
        /// </summary>
        /// <param name="a">other box</param>
        /// <param name="b">our box</param>
        /// <returns>A combined bounding box</returns>
        public static BoundingBox operator +(BoundingBox a, BoundingBox b)
        {
            // Takes the per-axis extremes, so the result encloses both boxes even when they are
            // disjoint.
            var min = Point3d.Min(a.Min, b.Min);
            var max = Point3d.Max(a.Max, b.Max);
            var center = Point3d.MidPoint(min, max);
            var size = max - min;
            return new BoundingBox(center, size);
        }
        /// <summary>
        /// Determines if a point is inside a cube.
        /// </summary>
        /// <param name="pt">point to check</param>
        /// <returns>true if point is in cube, false otherwise</returns>
        public bool Contains(Point3d pt)
        {
            return (Min.X <= pt.X && Max.X >= pt.X) &&
                (Min.Y <= pt.Y && Max.Y >= pt.Y) &&
                (Min.Z <= pt.Z && Max.Z >= pt.Z);
        }
        public bool Contains(SixAxisPoint pt)
        {
            return Contains(pt.XYZ);
        }
        /// <summary>
        /// Determines if a 2d point is inside a cube.
        /// </summary>
        /// <param name="pt">2d point to check</param>
        /// <returns>true if 2d point is in cube, false otherwise</returns>
        public bool Contains2D(Point3d pt)
        {
            // Ignores Z entirely, so this is a footprint test in the XY plane.
            return (Min.X <= pt.X && Max.X >= pt.X) &&
                (Min.Y <= pt.Y && Max.Y >= pt.Y);
        }

        public bool Contains2D(SixAxisPoint pt)
        {
            return Contains2D(pt.XYZ);
        }

        /// <summary>
        /// Translates, without rotating, the Bounding Box to a new position.
        /// </summary>
        /// <param name="a">box we are operating on</param>
        /// <param name="b">Point translating to.</param>
        /// <returns>new box with properly adjusted locations.</returns>
        public static BoundingBox operator +(BoundingBox a, Point3d b)
        {
            // Moves only the center; the size is kept, so the extent stays the same.
            return new BoundingBox(a.Center + b, a.Size);
        }
    }
}
