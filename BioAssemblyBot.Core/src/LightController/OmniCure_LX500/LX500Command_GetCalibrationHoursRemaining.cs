namespace BioAssemblyBot.Core.LightController.OmniCure_LX500
{
	using System.Text.RegularExpressions;

	/// <summary>
	/// 	Returns the remaining calibration hours left in this bulb.
	/// </summary>
	/// <remarks>
	/// 	<para>
	/// 		This is a probable indicator to show when the bulb should be replaced since calibration of the bulb
	/// 		ensures a consistent maximum <see cref="LX500Command_GetIrradiance">irradiance</see>.
	/// 	</para>
	/// </remarks>
	public sealed class LX500Command_GetCalibrationHoursRemaining
		: LX500Command
	{
		#region Constructors

		public LX500Command_GetCalibrationHoursRemaining()
		{
			// Every command line ends with CR LF; the response pattern expects the reply to end
			// with a bare CR.
			this.CommandString = this.Command + "\r\n";
			this.ResponseRegex = new Regex(this.Command + @"\s+(?<Head1>\d+)\s+(?<Head2>\d+)\s+(?<Head3>\d+)\s+(?<Head4>\d+)\r", RegexOptions.Compiled);
		}

		#endregion

		#region Properties

		public int Head1Hours;

		public int Head2Hours;

		public int Head3Hours;

		public int Head4Hours;

		protected override string Command
		{
			get
			{
				return "CAH";
			}
		}

		#endregion

		#region Methods

		/// <summary>
		/// Each head's field is assigned as it parses, so a failure on a later head leaves the
		/// earlier heads already holding the new values.
		/// </summary>
		public override bool HandleResponse(object sender, LX500ReturnValueEventArgs eventArgs)
		{
			// R CAH    7050    7050    7050    7050\r
			var match = this.ResponseRegex.Match(eventArgs.Response);

			if (!match.Success)
			{
				return false;
			}

			// The groups are parsed in head order and parsing stops at the first group that fails,
			// returning false.
			if (!ParseMatch(match, "Head1", out this.Head1Hours))
			{
				return false;
			}

			if (!ParseMatch(match, "Head2", out this.Head2Hours))
			{
				return false;
			}

			if (!ParseMatch(match, "Head3", out this.Head3Hours))
			{
				return false;
			}

			if (!ParseMatch(match, "Head4", out this.Head4Hours))
			{
				return false;
			}

			return true;
		}

		#endregion
	}
}
