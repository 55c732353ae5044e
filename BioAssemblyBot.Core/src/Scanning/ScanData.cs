using System.Collections.Generic;
using CALBETOR.Core.Geometry;

namespace BioAssemblyBot.Core.Scanning
{
	/// <summary>
	/// Represents the scan data, raw scan values
	/// </summary>
	public class ScanData
	{
		private double spacing;

		private double width;

		private double depth;

		private List<ScanValue> values;

		/// <summary>
		/// Nullable so that files without this field deserialize as null instead of a default
		/// value.
		/// </summary>
		private ScanReferenceEnum? scanReference;

		private Point3d pointOnStageWorld;

	    public ScanData()
	    {
	    }

		/// <summary>
		/// Gets or sets the spacing.
		/// </summary>
		/// <value>The spacing.</value>
		public double Spacing
		{
			set
			{
				spacing = value;
			}

			get
			{
				return spacing;
			}
		}
		
		/// <summary>
		/// Gets or sets the width.
		/// </summary>
		/// <value>The width.</value>
		public double Width
		{
			set
			{
				width = value;
			}

			get
			{
				return width;
			}
		}
		
		/// <summary>
		/// Gets or sets the depth.
		/// </summary>
		/// <value>The depth.</value>
		public double Depth
		{
			set
			{
				depth = value;
			}

			get
			{
				return depth;
			}
		}
		
		/// <summary>
		/// Gets or sets the values scanned and their raw values in mm.
		/// </summary>
		/// <value>The values.</value>
		public List<ScanValue> Values
		{
			set
			{
				values = value;
			}

			get
			{
				return values;
			}
		}

		/// <summary>
		/// Gets or sets the absolute or relative height of the measurements.
		/// If this scan is done when the tip is not above the metal bracket, the scan reference
		/// needs to be specified to modify an offset during additional scan processing.
		/// </summary>
		/// <value>The reference.</value>
		public ScanReferenceEnum? ScanReference
		{
			set
			{
				scanReference = value;
			}

			get
			{
				return scanReference;
			}
		}

		/// <summary>
		/// Used only for the PointOnStageOffset reference, where a null value stops height map
		/// generation.
		/// </summary>
		public Point3d PointOnStageWorld
		{
			set
			{
				pointOnStageWorld = value;
			}

			get
			{
				return pointOnStageWorld;
			}
		}
	}
}
