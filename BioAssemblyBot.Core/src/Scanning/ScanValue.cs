namespace BioAssemblyBot.Core.Scanning
{
	#region ScanValue
	/// <summary>
	/// Represents a scan value with its position and measured height.
	/// </summary>
	public struct ScanValue
	{
		private double x;

		private double y;

		/// <summary>
		/// Subtracted from ScanHeight to get the surface height at X and Y.
		/// </summary>
		private double distance;

		/// <summary>
		/// Both the stage plane fit and the height map use ScanHeight minus Distance.
		/// </summary>
		private double scanHeight;

		/// <summary>
		/// Gets or sets the x coordinate.
		/// </summary>
		/// <value>The x.</value>
		public double X
		{
			set
			{
				x = value;
			}

			get
			{
				return x;
			}
		}

		/// <summary>
		/// Gets or sets the y coordinate.
		/// </summary>
		/// <value>The y.</value>
		public double Y
		{
			set
			{
				y = value;
			}

			get
			{
				return y;
			}
		}

		/// <summary>
		/// Gets or sets the distance.
		/// </summary>
		/// <value>Unfiltered raw distance from the scanner.</value>
		public double Distance
		{
			set
			{
				distance = value;
			}

			get
			{
				return distance;
			}
		}

		/// <summary>
		/// Gets or sets the height of the scan.
		/// </summary>
		/// <value>Unfiltered raw height of the location.</value>
		public double ScanHeight
		{
			set
			{
				scanHeight = value;
			}

			get
			{
				return scanHeight;
			}
		}
	}
	#endregion //ScanValue
}
