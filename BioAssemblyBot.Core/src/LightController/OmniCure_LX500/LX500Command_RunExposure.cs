/*
 * Shared base for EXON run-exposure commands: it holds the four-head reply pattern and the
 * nullable per-head flags, and MatchResponse turns a reply into one true or false flag per head.
 */
namespace BioAssemblyBot.Core.LightController.OmniCure_LX500
{
	using System.Text.RegularExpressions;

	public abstract class LX500Command_RunExposure : LX500Command
	{
		#region Constructors

		protected LX500Command_RunExposure()
		{
			this.ResponseRegex = new Regex(this.Command + @"\s+(?<Head1>\d+)\s+(?<Head2>\d+)\s+(?<Head3>\d+)\s+(?<Head4>\d+)\r", RegexOptions.Compiled);
		}

		#endregion

		#region Properties

		protected override string Command
		{
			get
			{
				return "EXON";
			}
		}

		/// <summary>
		/// Each flag stays null until a parsed reply is stored into it.
		/// </summary>
		public bool? Head1RunExposure;

		public bool? Head2RunExposure;

		public bool? Head3RunExposure;

		public bool? Head4RunExposure;

		#endregion

		#region Methods

		protected bool MatchResponse(string response, out bool? head1, out bool? head2, out bool? head3, out bool? head4)
		{
			// All outputs start null, so a failed match or parse returns false with every head
			// null.
			head1 = head2 = head3 = head4 = default(bool?);
			var match = this.ResponseRegex.Match(response);

			if (!match.Success)
			{
				return false;
			}

			int head1Value, head2Value, head3Value, head4Value;

			if (!ParseMatch(match, "Head1", out head1Value))
			{
				return false;
			}

			if (!ParseMatch(match, "Head2", out head2Value))
			{
				return false;
			}

			if (!ParseMatch(match, "Head3", out head3Value))
			{
				return false;
			}

			if (!ParseMatch(match, "Head4", out head4Value))
			{
				return false;
			}

			// Any positive number counts as enabled: 0 gives false, while 1 or 2 gives true; the
			// pattern admits only digits, so there is no negative case.
			head1 = head1Value > 0;
			head2 = head2Value > 0;
			head3 = head3Value > 0;
			head4 = head4Value > 0;
			return true;
		}

		#endregion
	}
}
