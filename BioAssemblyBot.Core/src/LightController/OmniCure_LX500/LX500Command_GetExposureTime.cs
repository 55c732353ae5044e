namespace BioAssemblyBot.Core.LightController.OmniCure_LX500
{
	using System.Text.RegularExpressions;

	/// <summary>
	/// 	Returns the amount of time in ms a strobe is delivered in a flash.
	/// </summary>
	/// <remarks>
	/// 	<para>
	/// 		The intensity with which the flash of light is delivered is set in percentages of the maximum
	/// 		<see cref="LX500Command_GetIrradiance">irradiance</see> capable by the unit (see
	/// 		<see cref="LX500Command_SetIntensity"/>).  The energy which the flash delivers is then the product of the
	/// 		intensity percentage and this exposure time.
	/// 	</para>
	/// </remarks>
	public sealed class LX500Command_GetExposureTime
		: LX500Command_ExposureTime
	{
		#region Constructors

		public LX500Command_GetExposureTime()
		{
			this.CommandString = this.Command + "\r\n";
		}

		#endregion

		#region Methods

		/// <summary>
		/// The fields are written only after each value parses, so a failed parse leaves that head
		/// and every later head unchanged.
		/// </summary>
		public override bool HandleResponse(object sender, LX500ReturnValueEventArgs eventArgs)
		{
			// R EXT   300    300    300    300\r
			var match = this.ResponseRegex.Match(eventArgs.Response);

			if (!match.Success)
			{
				return false;
			}

			// A local is used because the exposure time members are set through assignment here
			// and are not passed as out arguments.
			int head1ExposureTime;

			if (!ParseMatch(match, "Head1", out head1ExposureTime))
			{
				return false;
			}

			this.Head1ExposureTime = head1ExposureTime;

			int head2ExposureTime;

			if (!ParseMatch(match, "Head2", out head2ExposureTime))
			{
				return false;
			}

			this.Head2ExposureTime = head2ExposureTime;

			int head3ExposureTime;

			if (!ParseMatch(match, "Head3", out head3ExposureTime))
			{
				return false;
			}

			this.Head3ExposureTime = head3ExposureTime;

			int head4ExposureTime;

			if (!ParseMatch(match, "Head4", out head4ExposureTime))
			{
				return false;
			}

			this.Head4ExposureTime = head4ExposureTime;

			return true;
		}

		#endregion
	}
}
