namespace BioAssemblyBot.Core.LightController.OmniCure_LX500
{
	using System.Text.RegularExpressions;

	/// <summary>
	/// 	Returns the maximum irradiance delivered by the unit.
	/// </summary>
	/// <remarks>
	/// 	<para>
	/// 		The value is delivered as an integer <b>times</b> <c>0.1</c> (e.g. a return value of <c>35.6</c> would be 
	/// 		throttled from the port as a <c>356</c> value).
	/// 	</para>
	/// 	<para>
	/// 		It is advisable to request this value from the unit to validate an internal calculation of expected irradiance
	/// 		output across the unit's operating life.  Contact Omnicure for details on calculations.
	/// 	</para>
	/// </remarks>
	public sealed class LX500Command_GetIrradiance
		: LX500Command_Irradiance
	{
		#region Constructors

		public LX500Command_GetIrradiance()
		{
			// The base constructor has already set this same command string, so this assignment
			// repeats it.
			this.CommandString = this.Command + "\r\n";
		}

		#endregion

		#region Properties

		public float Head1Irradiance;

		public float Head2Irradiance;

		public float Head3Irradiance;

		public float Head4Irradiance;

		#endregion

		#region Methods

		/// <summary>
		/// Whitespace between the command and Head1 is optional in the pattern. Values are kept as
		/// the raw integers with no 0.1 scaling, so 12243 stays 12243 and is not 1224.3.
		/// </summary>
		public override bool HandleResponse(object sender, LX500ReturnValueEventArgs eventArgs)
		{
			// R EIRAD 12243 10636 10636 1133\r
			var match = this.ResponseRegex.Match(eventArgs.Response);

			if (!match.Success)
			{
				return false;
			}

			// This parse uses the float overload, and each head's field changes as soon as it is
			// parsed.
			if (!ParseMatch(match, "Head1", out this.Head1Irradiance))
			{
				return false;
			}

			if (!ParseMatch(match, "Head2", out this.Head2Irradiance))
			{
				return false;
			}

			if (!ParseMatch(match, "Head3", out this.Head3Irradiance))
			{
				return false;
			}

			if (!ParseMatch(match, "Head4", out this.Head4Irradiance))
			{
				return false;
			}

			return true;
		}

		#endregion
	}
}
