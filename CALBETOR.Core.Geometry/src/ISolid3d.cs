namespace CALBETOR.Core.Geometry
{
	/// <summary>
	/// Bounds is settable, so containment tests rely on whatever was last assigned.
	/// </summary>
	public interface ISolid3d
	{
		BoundingBox Bounds { get; set; }

		/// <summary>
		/// Determines whether or not the boundary is inside this solid
		/// </summary>
		/// <param name="node">Boundary node</param>
		bool IsInside(BoundingBox node);

		string Name { get; set; }

		/// <summary>
		/// Determines whether or not the specified point is contained in this solid 
		/// </summary>
		/// <param name="pt">Point</param>
		bool Contains(Point3d pt);

		/// <summary>
		/// Determines whether or not the specified extrema is contained in this solid
		/// </summary>
		/// <param name="pt">Point</param>
		bool Contains(BoundingBox pt);

		/// <summary>
		/// Returns the solid as a CAD drawing string.
		/// </summary>
		string DrawCAD();
	}
}
