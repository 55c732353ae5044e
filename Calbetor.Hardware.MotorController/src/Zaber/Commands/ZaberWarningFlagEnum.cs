/*
 * Warning flags a device can report. Each flag except Unknown is tagged through ZaberWarningFlag
 * with a two-letter code, a device-level explanation and an operator-facing message. Unknown is
 * the default and has no tag, so code that reads the attribute must allow for its absence. Values
 * 2 to 8 carry codes starting with F, values 9 to 15 codes starting with W, and values 16 to 20
 * codes starting with N.
 */
namespace Calbetor.Hardware.MotorController.Devices.Zaber.Commands
{
	public enum ZaberWarningFlagEnum
	{
		Unknown = 0,

		/// <summary>
		/// Uses "--" as its code, with empty explanation and message strings, unlike every flag
		/// that reports a problem.
		/// </summary>
		[ZaberWarningFlag(ErrorCode = "--", SpecificErrorDetails = @"",
						  HumanReadableErrorDetails = @"")]
		Success = 1,

		/// <summary>
		/// Every F-code operator message reports a halt. Unlike the other F codes, this explanation
		/// says the flag clears on its own once conditions return to normal, not through the
		/// warnings command.
		/// </summary>
		[ZaberWarningFlag(ErrorCode = "FD", SpecificErrorDetails = @"The driver has disabled itself due to overheating.  This warning persists until the driver returns to normal operating conditions.",
						  HumanReadableErrorDetails = "Pick and place tool has halted operation; please contact Technical Support.")]
		DriverDisabled = 2,

		/// <summary>
		/// EncoderError, StalledAndStopped, ExcessiveTwist, StreamBoundsError,
		/// InterpolatedPathDeviation, LimitError and UnexpectedLimitTrigger are the flags whose
		/// explanations say they persist until cleared with the warnings command.
		/// </summary>
		[ZaberWarningFlag(ErrorCode = "FQ", SpecificErrorDetails = @"The encoder-measured position may be unreliable. The encoder has encountered a read error due to poor sensor alignment, vibration, dirt or other environmental conditions. A home operation is recommended to recalibrate encoder reference position.  If a controller is set with a peripheral ID of a peripheral with a direct encoder, this flag may appear when the peripheral is not connected. Send system reset after connecting the peripheral to clear the warning.  This warning persists until acknowledged and cleared by the user with the warnings command.  Please contact Zaber's technical support if this error persists.",
						  HumanReadableErrorDetails = "Pick and place tool has halted operation due to unreliability; please contact Technical Support.")]
		EncoderError = 3,

		[ZaberWarningFlag(ErrorCode = "FS", SpecificErrorDetails = @"Stalling was detected and the axis has stopped itself.  This warning persists until acknowledged and cleared by the user with the warnings command.",
						  HumanReadableErrorDetails = "Pick and place tool has halted operation due to stalling; please contact Technical Support.")]
		StalledAndStopped = 4,

		[ZaberWarningFlag(ErrorCode = "FT", SpecificErrorDetails = @"The lockstep group has exceeded allowable twist and has stopped.  This warning persists until acknowledged and cleared by the user with the warnings command",
						  HumanReadableErrorDetails = "Pick and place tool has halted operation due to exceeding allowable twist; please contact Technical Support.")]
		ExcessiveTwist = 5,

		/// <summary>
		/// The only flag whose explanation says it also blocks further streamed motions on the
		/// failed stream until it is cleared.
		/// </summary>
		[ZaberWarningFlag(ErrorCode = "FB", SpecificErrorDetails = @"A previous streamed motion could not be executed because it failed a precondition (e.g. motion exceeds device bounds, calls nested too deeply).  The error reason can be obtained using the stream info command.  This warning persists until acknowledged and cleared by the user with the warnings command; also, until the warning is cleared, no further streamed motions can be sent to the failed stream.",
						  HumanReadableErrorDetails = "Pick and place tool has halted operation due to internal failure; please contact Technical Support.")]
		StreamBoundsError = 6,

		/// <summary>
		/// One of three stream-related flags, with StreamBoundsError and StreamDiscontinuity.
		/// </summary>
		[ZaberWarningFlag(ErrorCode = "FP", SpecificErrorDetails = @"Streamed or sinusoidal motion was terminated because an axis slipped and thus the device deviated from the requested path.  This warning persists until acknowledged and cleared by the user with the warnings command.",
						  HumanReadableErrorDetails = "Pick and place tool has halted streamed operation; please contact Technical Support.")]
		InterpolatedPathDeviation = 7,

		[ZaberWarningFlag(ErrorCode = "FE", SpecificErrorDetails = @"The target limit sensor cannot be reached or is faulty.  This warning persists until acknowledged and cleared by the user with the warnings command.",
						  HumanReadableErrorDetails = "Pick and place tool has halted due to a faulty sensor; please contact Technical Support.")]
		LimitError = 8,

		/// <summary>
		/// Distinct from NoReferencePosition: WH means a reference exists but homing has not
		/// happened, while WR means no reference at all.
		/// </summary>
		[ZaberWarningFlag(ErrorCode = "WH", SpecificErrorDetails = @"The device has a position reference, but has not been homed. As a result, calibration has been disabled. Home the device to re-enable calibration.  This warning persists until the device has been homed.",
						  HumanReadableErrorDetails = "Pick and place tool needs to be homed; please contact Technical Support.")]
		DeviceNotHomed = 9,

		/// <summary>
		/// Its explanation ties it to NoReferencePosition: WL is set only when the WR flag, value
		/// 15 here, is absent.
		/// </summary>
		[ZaberWarningFlag(ErrorCode = "WL", SpecificErrorDetails = @"A movement operation did not complete due to a triggered limit sensor. This flag is set if a movement operation is interrupted by a limit sensor and the No Reference Position (WR) warning flag is not present. This may be an indication that the axis has slipped or one of limit.min and limit.max is incorrect.  This warning persists until acknowledged and cleared by the user with the warnings command.",
						  HumanReadableErrorDetails = "Pick and place tool has halted due to a triggered limit sensor; please contact Technical Support.")]
		UnexpectedLimitTrigger = 10,

		/// <summary>
		/// This flag, VoltageOutOfRange and ControllerTemperatureHigh clear when the underlying
		/// condition is corrected, not by a clearing command.
		/// </summary>
		[ZaberWarningFlag(ErrorCode = "WP", SpecificErrorDetails = @"The saved calibration data type for the specified peripheral.serial value is unsupported by the current peripheralid.  This warning persists until a valid combination of calibration data, peripheralid, and peripheral.serial is provided.",
						  HumanReadableErrorDetails = "Pick and place tool has incorrect calibration; please contact Technical Support.")]
		InvalidCalibrationType = 11,

		[ZaberWarningFlag(ErrorCode = "WV", SpecificErrorDetails = @"The supply voltage is outside the recommended operating range of the device. Damage could result to the device if not remedied.  This warning persists until the condition is remedied.",
						  HumanReadableErrorDetails = "Pick and place tool has incorrect power; please contact Technical Support.")]
		VoltageOutOfRange = 12,

		/// <summary>
		/// The only operator message that suggests waiting before contacting support.
		/// </summary>
		[ZaberWarningFlag(ErrorCode = "WT", SpecificErrorDetails = @"The internal temperature of the controller has exceeded the recommended limit for the device.  This warning persists until the over temperature condition is remedied.",
						  HumanReadableErrorDetails = "Pick and place tool has overheated; please wait for it to cool down, or contact Technical Support.")]
		ControllerTemperatureHigh = 13,

		/// <summary>
		/// One of four members with an empty operator message, along with Success,
		/// SettingUpdatePending and JoystickCalibrating.
		/// </summary>
		[ZaberWarningFlag(ErrorCode = "WM", SpecificErrorDetails = @"While not in motion, the axis has been forced out of its position.  This warning persists until the axis is moved.",
						  HumanReadableErrorDetails = "")]
		DisplacedWhenStationary = 14,

		/// <summary>
		/// The only non-empty operator message that asks for homing without referring the operator
		/// to technical support.
		/// </summary>
		[ZaberWarningFlag(ErrorCode = "WR", SpecificErrorDetails = @"Axis has not had a reference position established.  This warning persists until the axis position is updated via homing or any command / action that sets position.",
						  HumanReadableErrorDetails = "Please home the pick and place tool.")]
		NoReferencePosition = 15,

		/// <summary>
		/// None of the N-code explanations, values 16 to 20, mention the warnings command as the
		/// way to clear them.
		/// </summary>
		[ZaberWarningFlag(ErrorCode = "NC", SpecificErrorDetails = @"Axis is busy due to manual control via the knob.  This warning persists until a movement command is issued.",
						  HumanReadableErrorDetails = "Manual override detected; please contact Technical Support.")]
		ManualControl = 16,

		/// <summary>
		/// Like ManualControl, its explanation says it persists until a movement command is issued.
		/// </summary>
		[ZaberWarningFlag(ErrorCode = "NI", SpecificErrorDetails = @"A movement operation (command or manual control) was requested while the axis was executing another movement command. This indicates that a movement command did not complete.  This warning persists until a movement command is issued when the axis is either idle or executing a manual control movement.",
						  HumanReadableErrorDetails = "Unable to complete movement command; please contact Technical Support.")]
		CommandInterrupted = 17,

		/// <summary>
		/// Unlike the other stream-related flags, this explanation describes slowing down rather
		/// than stopping.
		/// </summary>
		[ZaberWarningFlag(ErrorCode = "ND", SpecificErrorDetails = @"The device has slowed down while following a streamed motion path because it has run out of queued motions.  This warning persists until the stream has enough motions queued that it no longer needs to decelerate for that reason, or until the stream is disabled.",
						  HumanReadableErrorDetails = "Unable to follow stream path due to discontinuity; please contact Technical Support.")]
		StreamDiscontinuity = 18,

		/// <summary>
		/// The only flag whose explanation says it clears automatically.
		/// </summary>
		[ZaberWarningFlag(ErrorCode = "NU", SpecificErrorDetails = @"A setting is pending to be updated or a reset is pending.  This warning is cleared automatically, once the settings have been updated or the device has reset.",
						  HumanReadableErrorDetails = "")]
		SettingUpdatePending = 19,

		[ZaberWarningFlag(ErrorCode = "NJ", SpecificErrorDetails = @"Joystick calibration is in progress. Moving the joystick will have no effect.  This warning persists until joystick calibration is complete.",
						  HumanReadableErrorDetails = "")]
		JoystickCalibrating = 20,
	}
}
