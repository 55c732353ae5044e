namespace BioAssemblyBot.Core.LightController.OmniCure_LX500
{
	using System.Text.RegularExpressions;

	/// <summary>
	/// 	Gets the current setting for intensity.
	/// </summary>
	/// <remarks>
	/// 	<para>
	/// 		This value is the percentage of the total capable <see cref="LX500Command_GetIrradiance">irradiance</see>
	/// 		delivered to the camera during the flash (see also
	/// 		<see cref="LX500Command_GetExposureTime">exposure</see>).
	/// 	</para>
	/// </remarks>
	public sealed class LX500Command_GetIntensity
		: LX500Command_Intensity
	{
		#region Constructors

		public LX500Command_GetIntensity()
		{
			this.CommandString = this.Command + "\r\n";
		}

		#endregion

		#region Properties

		public int Head1Intensity;

		public int Head2Intensity;

		public int Head3Intensity;

		public int Head4Intensity;

		#endregion

		#region Methods

		/// <summary>
		/// The pattern comes from LX500Command_Intensity and takes one digit per head. A reply like
		/// the sample "100" will not match, so this method returns false.
		/// </summary>
		public override bool HandleResponse(object sender, LX500ReturnValueEventArgs eventArgs)
		{
			// R SLV    100    100    100    100\r
			var match = this.ResponseRegex.Match(eventArgs.Response);

			if (!match.Success)
			{
				return false;
			}

			// Each out argument writes its field straight away, so the earlier heads keep their
			// new values when a later head fails.
			if (!ParseMatch(match, "Head1", out this.Head1Intensity))
			{
				return false;
			}

			if (!ParseMatch(match, "Head2", out this.Head2Intensity))
			{
				return false;
			}

			if (!ParseMatch(match, "Head3", out this.Head3Intensity))
			{
				return false;
			}

			if (!ParseMatch(match, "Head4", out this.Head4Intensity))
			{
				return false;
			}

			return true;
		}

		#endregion
	}
}
