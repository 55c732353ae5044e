namespace BioAssemblyBot.Core.LightController.OmniCure_LX500
{
	using System;
	using System.Text.RegularExpressions;

	/// <summary>
	/// 	Commands the Light Source to complete a two-step light ramp-down and ramp-up in relation to calibration of
	/// 	the <see cref="LX500Command_GetIrradiance">irradiance</see> for each lamp.
	/// </summary>
	/// <remarks>
	/// 	<para>
	/// 		A lamp that transmits a calibration has a
	/// 		<see cref="LX500Command_GetCalibrationHoursRemaining">maximum number of calibration hours remaining</see>
	/// 		in the life of the bulb.  This raises the irradiance output of the unit (i.e. brightness and effectiveness)
	/// 		so that <see cref="LX500Command_GetIrradiance">irradiance</see> is calibrated to a fairly constant level.
	/// 	</para>
	/// 	<para>
	/// 		The lamp can do this on its own (see <see cref="LX500Command_SetOperatingMode"/> and it's default of
	/// 		<c>Hardware Mode</c>), but it can also be issued a calibration command by this light controller (using
	/// 		<c>Software Mode</c>) (see <see cref="LX500Command_TurnOn"/>, the command to turn on during
	/// 		<c>Software Mode</c> operation).  This is that command.
	/// 	</para>
	/// 	<note type="caution">
	/// 		It is critically important to attempt to not proceed with a calibration until the Omni-Cure light is fully
	/// 		warmed up and safe to perform a calibration.  This is accomplished since the Omni-Cure light returns
	/// 		"error" if the light is not fully warmed and calibration is not valid for this operating state (according
	/// 		to the customer support representative at OmniCure).  The confusing state we must be careful of as the
	/// 		light starts producing no light and entering the calibration proceedure is that it delivers this response
	/// 		as a normal Ok value indicating the calibration step completed--but really did not.  This would cause the
	/// 		calibration and subsequent tip eject attempt to shutter the Ominicure as the next light is issued while it
	/// 		is mid way through calbration to deliver the UV light corresponding to the intensity required for tip
	/// 		eject.  It is important to understand the sequence of this event so that if the Omnicure controller is too
	/// 		active this could be the cause (calibration to recognize this quirk is disabled by default).
	/// 	</note>
	/// </remarks>
	public class LX500Command_SetCalibration
		: LX500Command_Calibration
	{
		#region Fields

		public int HeadNumber;

		#endregion

		#region Constructors

		/// <summary>
		/// The head number must be in the range 1 to 4. Any other value throws before the command
		/// string is built.
		/// </summary>
		public LX500Command_SetCalibration(int headNumber)
		{
			if (headNumber < 1 || headNumber > 4)
			{
				throw new NotSupportedException(string.Format("Head numbers must be [1..4], but {0} was requested.", headNumber));
			}

			this.CommandString = string.Format("{0} {1}\r\n", this.Command, headNumber);
			// The reply carries a single 0 or 1 flag.
			this.ResponseRegex = new Regex(this.Command + @"\s+(?<Success>[01])\r", RegexOptions.Compiled);
			this.HeadNumber = headNumber;
		}

		#endregion

		#region Methods

		public override bool HandleResponse(object sender, LX500ReturnValueEventArgs eventArgs)
		{
			// R CSET 0\r
			var match = this.ResponseRegex.Match(eventArgs.Response);

			if (!match.Success)
			{
				return false;
			}

			bool success;

			// The calibration step succeeds only when the flag parses as true.
			return ParseMatch(match, "Success", out success) && success;
		}

		#endregion
	}
}
