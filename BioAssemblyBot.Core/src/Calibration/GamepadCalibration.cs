using System.Xml.Serialization;

namespace BioAssemblyBot.Core.Calibration
{
	/// <summary>
	/// Gamepad jog settings. Only IsEnabled and MovementAllowedOutsideCage are stored as XML
	/// attributes, and the rest are stored as child elements.
	/// </summary>
	public class GamepadCalibration
	{
		/// <summary>
		/// Whether the XYZ-mode Gamepad Controller functionality should be enabled or not.
		/// </summary>
		[XmlAttribute]
		public bool IsEnabled { get; set; }

		/// <summary>
		/// Defaults to true, so jogging outside the cage stays allowed unless the stored XML turns
		/// it off.
		/// </summary>
		[XmlAttribute]
		public bool MovementAllowedOutsideCage { get; set; } = true;

		/// <summary>
		/// The index that is on the gamepad; valid argument values
		/// go from 0 to 3.
		/// </summary>
		public int UserIndex { get; set; }

		/// <summary>
		/// The default robot speed in the XYZ dimensions (mm/sec).
		/// </summary>
		public double RobotSpeed { get; set; } = 100.0;

		/// <summary>
		/// The robot acceleration in mm/sec^2
		/// </summary>
		public double RobotAcceleration { get; set; } = 500.0;

		/// <summary>
		/// The robot rotational speed in XYZ dimensions (deg/sec).
		/// </summary>
		public double RobotRotationSpeed { get; set; } = 15.0;

		/// <summary>
		/// The robot rotational acceleration in deg/sec^2
		/// </summary>
		public double RobotRotationAcceleration { get; set; } = 90.0;

		/// <summary>
		/// The low-speed mode X/Y/Z linear distance, measured in millimeters
		/// </summary>
		public double MovementDistanceLowSpeed { get; set; } = 5.0;

		/// <summary>
		/// The high-speed mode X/Y/Z linear distance, measured in millimeters
		/// </summary>
		public double MovementDistanceHighSpeed { get; set; } = 25.0;

		/// <summary>		
		/// The low-speed mode U or (both X and Y) rotational angle, measured in degrees
		/// </summary>
		public double RotationUAngleLowSpeed { get; set; } = 5.0;

		/// <summary>
		/// The high-speed mode U or (both X and Y) rotational angle, measured in degrees
		/// </summary>
		public double RotationUAngleHighSpeed { get; set; } = 15.0;

		/// <summary>
		/// The low-speed mode V or W rotational angle, measured in degrees
		/// </summary>
		public double RotationVWAngleLowSpeed { get; set; } = 1.0;

		/// <summary>
		/// The high-speed mode V or W rotational angle, measured in degrees
		/// </summary>
		public double RotationVWAngleHighSpeed { get; set; } = 5.0;
				
		/// <summary>
		/// The dead zone for coarse positioning - the thumb stick is ignored if it has not exceeded
		/// this deflection from the center position
		/// </summary>
		public short ThumbStickDeadZone { get; set; } = 2500;

		/// <summary>
		/// The thumb stick scaling factor for coarse positioning -- a value of 0.5, for example,
		/// would require a total deflection of twice the value of ThumbStickDeadZone in order for
		/// the thumb stick to reach full deflection. It is assumed to be a non-negative value.
		/// </summary>
		public double ThumbStickScalar { get; set; } = 0.75;

	/// <summary>
	/// The trigger dead zone; a value of 15 is recommended. Assumed to be a non-negative value
	/// </summary>
	public byte TriggerDeadZone { get; set; } = 15;
    }
}
