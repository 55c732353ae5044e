namespace BioAssemblyBot.Core.LightController.OmniCure_LX500
{
	using System.Text.RegularExpressions;

	/// <summary>
	/// 	Returns the current irradiance output in mW/cm2.
	/// </summary>
	/// <remarks>
	/// 	<para>
	/// 		The value is delivered as an floating point value <b>times</b> <c>0.1</c> (e.g. a return value of
	/// 		<c>35.6</c> would be throttled from the port as a <c>356</c> value).
	/// 	</para>
	/// 	<para>
	/// 		This command is only valid when the light-source is in "OFF" or in "READY" states
	/// 		(see <see cref="LX500Command_GetUnitStatus"/>), and will instead return a value of <c>-1</c> otherwise.
	/// 	</para>
	/// </remarks>
	public sealed class LX500Command_GetMaximumIrradiance
		: LX500Command
	{
		#region Constructors

		public LX500Command_GetMaximumIrradiance()
		{
			this.CommandString = this.Command + "\r\n";
			// [\d\.] does not accept a minus sign, so a -1 reply cannot match.
			this.ResponseRegex = new Regex(this.Command + @"\s*(?<Head1>[\d\.]+)\s+(?<Head2>[\d\.]+)\s+(?<Head3>[\d\.]+)\s+(?<Head4>[\d\.]+)\r", RegexOptions.Compiled);
		}

		#endregion

		#region Properties

		public float Head1MaximumIrradiance;

		public float Head2MaximumIrradiance;

		public float Head3MaximumIrradiance;

		public float Head4MaximumIrradiance;

		protected override string Command
		{
			get
			{
				return "EIRAD";
			}
		}

		#endregion

		#region Methods

		/// <summary>
		/// Stored values keep the wire scale, so 356 is stored as 356 and not as 35.6.
		/// </summary>
		public override bool HandleResponse(object sender, LX500ReturnValueEventArgs eventArgs)
		{
			// R EIRAD 12253 10636 10636 1133\r
			var match = this.ResponseRegex.Match(eventArgs.Response);

			if (!match.Success)
			{
				return false;
			}

			// Each out argument updates its field as it goes, so a failure on a later head still
			// leaves the earlier heads updated.
			if (!ParseMatch(match, "Head1", out this.Head1MaximumIrradiance))
			{
				return false;
			}

			if (!ParseMatch(match, "Head2", out this.Head2MaximumIrradiance))
			{
				return false;
			}

			if (!ParseMatch(match, "Head3", out this.Head3MaximumIrradiance))
			{
				return false;
			}

			if (!ParseMatch(match, "Head4", out this.Head4MaximumIrradiance))
			{
				return false;
			}

			return true;
		}

		#endregion
	}
}
