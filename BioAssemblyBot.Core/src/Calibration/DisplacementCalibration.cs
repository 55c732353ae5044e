using CALBETOR.Core.Geometry;
using System;
using System.Diagnostics.Tracing;
using System.Xml.Serialization;

namespace BioAssemblyBot.Core.Calibration
{
    /// <summary>
    /// Converts displacement-sensor readings, in points, into millimetre distances from the tool
    /// flange around a calibrated midpoint.
    /// </summary>
    [Serializable]
	public class DisplacementCalibration
	{
		[XmlAttribute]
		public double ValuePerDistance { get; set; } 

		[XmlAttribute]
		public double SmallZStep { get; set; }

		[XmlAttribute]
		public double MinZ { get; set; }

		/// <summary>
		/// A reading equal to this value signals that the sensor has no valid measurement; it
		/// should be checked before calling DistanceToToolFlange.
		/// </summary>
		[XmlAttribute]
		public int InvalidDisplacement { get; set; }

		[XmlAttribute]
		public double Range { get; set; }
		[XmlAttribute]
		public double RangeMidpointDistance { get; set; }

		[XmlAttribute]
		public double ValueMidpoint { get; set; }

		/// <summary>
		/// Distance from the the mounted tool flange to the range midpoint
		/// (TDmid).
		/// </summary>
		[XmlAttribute]
		public double ToolFlangeToMidpointDistance { get; set; }

		[XmlAttribute]
		public double MinimumScanningHeight { get; set; }

		[XmlAttribute]
		public double MaximumScanningHeight { get; set; }

		/// <summary>
		/// Calibrated X coordinate where the height/measuring
		/// scan would occur.
		/// </summary>
		[XmlAttribute]
		public double TargetX { get; set; }
		/// <summary>
		/// Calibrated Y coordinate where the height/measuring
		/// scan would occur.
		/// </summary>
		[XmlAttribute]
		public double TargetY { get; set; }

		/// <summary>
		/// x-value difference between the calibration targeting and the needed value.
		/// </summary>
		[XmlAttribute]
		public double OffsetX { get; set; }
		/// <summary>
		/// y-value difference between the calibration targeting and the needed value.
		/// </summary>
		[XmlAttribute]
		public double OffsetY { get; set; }

		public DisplacementCalibration()
		{
			RangeMidpointDistance = 85;
			Range = 40;
			ValueMidpoint = 4651;
			InvalidDisplacement = 9550;
			MinZ = -30;
			SmallZStep = 1;
			// This is points per millimetre; 232.558 times the 40 mm Range gives about 9302 points
			// over the full span.
			ValuePerDistance = 232.558;
			OffsetX = -18.727;
			OffsetY = -1.224;
			MinimumScanningHeight = 225;
			MaximumScanningHeight = 325;
			ToolFlangeToMidpointDistance = 202;
			TargetX = 0;
			TargetY = 0;
		}

		/// <summary>
		/// The zero-point translation between what the displacement sensor
		/// value indicated and where the head mounting flange was relative
		/// to the robot in the 'z' dimension. This translation should
		/// be discovered and resolved via <see cref="Biotools.IrCalibration.XMeasureZeroBedDistance(double, double, double, double, double)"/>,
		/// which initializes this property for later use by the class.
		/// </summary>
		public Point3d ScanDataOffset { get; set; } = Point3d.Zero;

		/// <summary>
		/// Convert an IR sensor reading to the distance between
		/// the IR sensor and the tool mounting flange.
		/// </summary>
		/// <param name="value">Infrared sensor reading in units of "points".</param>
		/// <returns>The distance between the IR sensor and the tool mounting flange.</returns>
		public double DistanceToToolFlange(ushort value)
		{		
			// The ushort is promoted to double before the subtraction, so readings below
			// ValueMidpoint come out negative instead of wrapping. For example, 4651 maps to 202,
			// and 4883.558 maps to 202 + 232.558/232.558 = 203. ValuePerDistance must not be zero,
			// or the result is infinite or NaN.
			return ToolFlangeToMidpointDistance + (value - ValueMidpoint) / ValuePerDistance;
		}
	}
}
