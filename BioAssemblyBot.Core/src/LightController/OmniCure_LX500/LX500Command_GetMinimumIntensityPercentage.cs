namespace BioAssemblyBot.Core.LightController.OmniCure_LX500
{
	using System.Text.RegularExpressions;

	/// <summary>
	/// 	Returns the minimum percentage of the maximum <see cref="LX500Command_GetIrradiance">irradiance</see> capable
	/// 	by the unit.
	/// </summary>
	/// <remarks>
	/// 	<para>
	/// 		This value is determined by the UV cut-on filter bandwidth. For 350 to 405 nm type, this value is
	/// 		<c>50</c> percent. For 365 to 405 nm type, it is <c>10</c> percent.
	/// 	</para>
	/// 	<para>
	/// 		For each <see cref="LX500Command_GetExposureTime">exposure</see>, both the <see cref="LX500Command_SetIntensity">intensity</see>
	/// 		and an additional value--the <c>minimumIntensity</c> used in the SLV command--are transmitted.  If
	/// 		intensity is <i>lower</i> than the minimum intensity allowed by the UV cut-on filter bandwidth for the unit,
	/// 		the intensity percentage is <i>raised</i> to meet this minimum intensity percentage of the total
	/// 		<see cref="LX500Command_GetIrradiance">irradiance</see> available.
	/// 	</para>
	/// </remarks>
	public sealed class LX500Command_GetMinimumIntensityPercentage
		: LX500Command
	{
		#region Constructors

		public LX500Command_GetMinimumIntensityPercentage()
		{
			this.CommandString = this.Command + "\r\n";
			// Each group matches one or more digits, so a multi-digit reply like the sample "50"
			// is read for every head.
			this.ResponseRegex = new Regex(this.Command + @"\s+(?<Head1>\d+)\s+(?<Head2>\d+)\s+(?<Head3>\d+)\s+(?<Head4>\d+)\r", RegexOptions.Compiled);
		}

		#endregion

		#region Properties

		public int Head1MinimumIntensity;

		public int Head2MinimumIntensity;

		public int Head3MinimumIntensity;

		public int Head4MinimumIntensity;

		protected override string Command
		{
			get
			{
				return "EMN";
			}
		}

		#endregion

		#region Methods

		/// <summary>
		/// The values returned are per-head lower bounds. They feed the minimumIntensity arguments
		/// of LX500Command_SetIntensity, where each must be in the range [0..100].
		/// </summary>
		public override bool HandleResponse(object sender, LX500ReturnValueEventArgs eventArgs)
		{
			// R EMN    50    50    50    50\r
			var match = this.ResponseRegex.Match(eventArgs.Response);

			if (!match.Success)
			{
				return false;
			}

			// Each head's field is written as soon as it parses, so a later failure leaves the
			// earlier heads changed.
			if (!ParseMatch(match, "Head1", out this.Head1MinimumIntensity))
			{
				return false;
			}

			if (!ParseMatch(match, "Head2", out this.Head2MinimumIntensity))
			{
				return false;
			}

			if (!ParseMatch(match, "Head3", out this.Head3MinimumIntensity))
			{
				return false;
			}

			if (!ParseMatch(match, "Head4", out this.Head4MinimumIntensity))
			{
				return false;
			}

			return true;
		}

		#endregion
	}
}
