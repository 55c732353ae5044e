/*
 * Holds the default motion and setup values for the robot as an XML-serializable object: linear
 * and rotation speeds and accelerations in normal, low and high tiers, tilt limits, camera flags,
 * tool size, U/V/W rotation angles, measured tool number and ModelSeries. The parameterless
 * constructor fills in every default. XmlSerializer runs that constructor before assigning the
 * values it reads, so any attribute missing from a stored file keeps the default set here.
 */
using System;
using System.Xml.Serialization;
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Physical;

namespace BioAssemblyBot.Core.Calibration
{
	[Serializable]
	public sealed class DefaultCalibration
	{
		[XmlAttribute]
		public ModelSeries ModelSeries { get; set; }

		[XmlAttribute]
		public double Speed { get; set; }

		[XmlAttribute]
		public double Acceleration { get; set; }

		[XmlAttribute]
		public double RotationSpeed { get; set; }

		[XmlAttribute]
		public double RotationAcceleration { get; set; }

		[XmlAttribute]
		public double LowSpeed { get; set; }

		[XmlAttribute]
		public double LowAcceleration { get; set; }

		[XmlAttribute]
		public double HighSpeed { get; set; }

		[XmlAttribute]
		public double HighAcceleration { get; set; }

		[XmlAttribute]
		public double HighRotationSpeed { get; set; }

		[XmlAttribute]
		public double HighRotationAcceleration { get; set; }

		[XmlAttribute]
		public double MaximumTiltY { get; set; }

		[XmlAttribute]
		public double MaximumTiltX { get; set; }

		//equavalent to the OverallAngleTolerance in the Robot Calibration
		//after taking the measurements, all we need for now is the overall tolerance 
		[XmlAttribute]
		public double MaximumTiltChange { get; set; }

		[XmlAttribute]
		public int PrintPauseMinutesBeforeEnd { get; set; }

		[XmlAttribute]
		public bool FlipCamera { get; set; }

		/// <summary>
		/// Point3d is a composite value, so it is written as a child element; an XML attribute can
		/// only hold a simple value. Its default of (0, 50, 0) comes from the initializer, and the
		/// constructor does not change it.
		/// </summary>
		[XmlElement]
		public Point3d ToolSize { get; set; } = new Point3d(0, 50, 0);

		/// <summary>
		/// Defaults to true through its initializer rather than the constructor, and is set
		/// separately from FlipCamera.
		/// </summary>
		[XmlAttribute]
		public bool CameraExists { get; set; } = true;

		/// <summary>
		/// Several properties are assigned here even though they are declared below the
		/// constructor; declaration order has no effect on this.
		/// </summary>
		public DefaultCalibration()
		{
			ModelSeries = ModelSeries.Series400;
			Speed = 200;
			Acceleration = 75;
			RotationSpeed = 30;
			RotationAcceleration = 500;
			LowSpeed = 20;
			LowAcceleration = 20;
			HighSpeed = 500;
			HighAcceleration = 800;
			HighRotationSpeed = 180;
			HighRotationAcceleration = 1000;
			PrintPauseMinutesBeforeEnd = 5;
			FlipCamera = true;
			MaximumTiltX = 15;
			MaximumTiltY = 30;
			MaximumTiltChange = 0.5; //0.5 degree tolerance for now
			URotation = -112.5;
			VRotation = 0;
			WRotation = -180;
			MeasuredToolNumber = 1;
			ZAvoidOtherObjectsFudgeFactor = 20;
		}

		[XmlAttribute]
		public double URotation { get; set; }

		[XmlAttribute]
		public double VRotation { get; set; }

		[XmlAttribute]
		public double WRotation { get; set; }

		[XmlAttribute]
		public int MeasuredToolNumber { get; set; }
		/// <summary>
		/// Declared as int, so a fractional value in the XML attribute will not parse into it.
		/// </summary>
		[XmlAttribute]
		public int ZAvoidOtherObjectsFudgeFactor { get; set; }

	}
}
