namespace BioAssemblyBot.Core.LightController.OmniCure_LX500
{
	using System.Text.RegularExpressions;

	/// <summary>
	/// 	Returns the maximum instantaneous lamp power used.
	/// </summary>
	/// <remarks>
	/// 	<para>
	/// 		The value is delivered as an floating point value <b>times</b> <c>0.1</c> (e.g. a return value of
	/// 		<c>75.3</c> would be throttled from the port as a <c>753</c> value).  The units are <b>Watts</b>.
	/// 	</para>
	/// 	<para>
	/// 		This command is only valid when the light-source is in "OFF" or in "READY" states
	/// 		(see <see cref="LX500Command_GetUnitStatus"/>), and will instead return a value of <c>-1</c> otherwise.
	/// 	</para>
	/// </remarks>
	public sealed class LX500Command_GetMaximumPower
		: LX500Command
	{
		#region Constructors

		public LX500Command_GetMaximumPower()
		{
			this.CommandString = this.Command + "\r\n";
			// The pattern allows whitespace after EWAT, as in the spaced sample reply below.
			// It has no minus sign, so -1 cannot match.
			this.ResponseRegex = new Regex(this.Command + @"\s+(?<Head1>[\d\.]+)\s+(?<Head2>[\d\.]+)\s+(?<Head3>[\d\.]+)\s+(?<Head4>[\d\.]+)\r", RegexOptions.Compiled);
		}

		#endregion

		#region Properties

		public float Head1MaximumPower;

		public float Head2MaximumPower;

		public float Head3MaximumPower;

		public float Head4MaximumPower;

		protected override string Command
		{
			get
			{
				return "EWAT";
			}
		}

		#endregion

		#region Methods

		/// <summary>
		/// Values are stored as received, so the 0.1 scale is not applied and 753 stays 753.
		/// </summary>
		public override bool HandleResponse(object sender, LX500ReturnValueEventArgs eventArgs)
		{
			// R EWAT  0.0    0.0    0.0    0.0\r
			var match = this.ResponseRegex.Match(eventArgs.Response);

			if (!match.Success)
			{
				return false;
			}

			// Fields are overwritten head by head, so a failure on a later head leaves the earlier
			// heads partly updated.
			if (!ParseMatch(match, "Head1", out this.Head1MaximumPower))
			{
				return false;
			}

			if (!ParseMatch(match, "Head2", out this.Head2MaximumPower))
			{
				return false;
			}

			if (!ParseMatch(match, "Head3", out this.Head3MaximumPower))
			{
				return false;
			}

			if (!ParseMatch(match, "Head4", out this.Head4MaximumPower))
			{
				return false;
			}

			return true;
		}

		#endregion
	}
}
