/*
 * Builds an EXT command that sets exposure times in ms for one to four heads, and checks the
 * unit's reply. The constructor validates the arguments, writes the command text and stores the
 * requested values in the inherited per-head fields. HandleResponse later parses four reported
 * values with the inherited reply pattern and overwrites those fields, so after a successful reply
 * they hold what the unit reports rather than what was requested. Invalid arguments throw
 * NotSupportedException before any command text is built.
 */
namespace BioAssemblyBot.Core.LightController.OmniCure_LX500
{
	using System;
	using System.Text.RegularExpressions;

	/// <summary>
	/// 	Sets <see cref="LX500Command_GetExposureTime">exposure time in ms</see> from <c>1</c> to <c>9999</c> (requires
	/// 	<see cref="LX500Command_RunExposure">run-exposure</see> to be set and a strobe request line asserted).
	/// </summary>
	public class LX500Command_SetExposureTime
		: LX500Command_ExposureTime
	{
		#region Constructors

		public LX500Command_SetExposureTime(int? head1ExposureTime, int? head2ExposureTime = null, int? head3ExposureTime = null, int? head4ExposureTime = null)
		{
			if (!head1ExposureTime.HasValue && !head2ExposureTime.HasValue && !head3ExposureTime.HasValue && !head4ExposureTime.HasValue)
			{
				throw new NotSupportedException("At least one head's exposure value must be set with this Light Control command.");
			}

			// Given values must form a prefix starting at head1, so a null head may only be
			// followed by null heads. For example (300, null, 200) throws, while (300, 200) is
			// accepted. Together with the all-null check above, head1 always has a value past this
			// point.
			if (!head1ExposureTime.HasValue)
			{
				if (head2ExposureTime.HasValue || head3ExposureTime.HasValue || head4ExposureTime.HasValue)
				{
					throw new NotSupportedException("When not setting an exposure for Head1, heads [2..4] must be null.");
				}
			}

			if (!head2ExposureTime.HasValue)
			{
				if (head3ExposureTime.HasValue || head4ExposureTime.HasValue)
				{
					throw new NotSupportedException("When not setting an exposure for Head2, heads [3..4] must be null.");
				}
			}

			if (!head3ExposureTime.HasValue)
			{
				if (head4ExposureTime.HasValue)
				{
					throw new NotSupportedException("When not setting an exposure for Head3, but Head4 is not null.");
				}
			}

			// These lifted comparisons are false for a null head, so only heads that were given
			// are range-checked; 0 or 10000 throws, while 1 and 9999 pass.
			if (head1ExposureTime < 1 || head1ExposureTime > 9999)
			{
				throw new NotSupportedException(string.Format("Head1 exposure time {0} is not within the allowable range of [1..9999].", head1ExposureTime));
			}

			if (head2ExposureTime < 1 || head2ExposureTime > 9999)
			{
				throw new NotSupportedException(string.Format("Head2 exposure time {0} is not within the allowable range of [1..9999].", head2ExposureTime));
			}

			if (head3ExposureTime < 1 || head3ExposureTime > 9999)
			{
				throw new NotSupportedException(string.Format("Head3 exposure time {0} is not within the allowable range of [1..9999].", head3ExposureTime));
			}

			if (head4ExposureTime < 1 || head4ExposureTime > 9999)
			{
				throw new NotSupportedException(string.Format("Head41 exposure time {0} is not within the allowable range of [1..9999].", head4ExposureTime));
			}

			// CR LF follows the last value, so every value precedes the
			// terminator. For example, 300 and 200 gives "EXT 300 200\r\n".
			this.CommandString = string.Format("{0} {1}", this.Command, head1ExposureTime);

			// Each given head after head1 adds one value; omitted heads add nothing, which keeps
			// positions right because only trailing heads can be null.
			if (head2ExposureTime.HasValue)
			{
				this.CommandString += string.Format(" {0}", head2ExposureTime);
			}

			if (head3ExposureTime.HasValue)
			{
				this.CommandString += string.Format(" {0}", head3ExposureTime);
			}

			if (head4ExposureTime.HasValue)
			{
				this.CommandString += string.Format(" {0}", head4ExposureTime);
			}

			this.CommandString += "\r\n";

			// Heads that were not given are stored as null.
			this.Head1ExposureTime = head1ExposureTime;
			this.Head2ExposureTime = head2ExposureTime;
			this.Head3ExposureTime = head3ExposureTime;
			this.Head4ExposureTime = head4ExposureTime;
		}

		#endregion

		#region Methods

		public override bool HandleResponse(object sender, LX500ReturnValueEventArgs eventArgs)
		{
			// R EXT\r
			var match = this.ResponseRegex.Match(eventArgs.Response);

			if (!match.Success)
			{
				return false;
			}

			int head1ExposureTime, head2ExposureTime, head3ExposureTime, head4ExposureTime;

			// All four groups must parse before any field is written, so a failed parse returns
			// false and leaves the requested values in place.
			if (!ParseMatch(match, "Head1", out head1ExposureTime))
			{
				return false;
			}

			if (!ParseMatch(match, "Head2", out head2ExposureTime))
			{
				return false;
			}

			if (!ParseMatch(match, "Head3", out head3ExposureTime))
			{
				return false;
			}

			if (!ParseMatch(match, "Head4", out head4ExposureTime))
			{
				return false;
			}

			// After this block the fields equal the reported values; for example, a request of 300
			// with a reply of 250 for head1 leaves Head1ExposureTime at 250.
			if (head1ExposureTime != this.Head1ExposureTime
				|| head2ExposureTime != this.Head2ExposureTime
				|| head3ExposureTime != this.Head3ExposureTime
				|| head4ExposureTime != this.Head4ExposureTime)
			{
				this.Head1ExposureTime = head1ExposureTime;
				this.Head2ExposureTime = head2ExposureTime;
				this.Head3ExposureTime = head3ExposureTime;
				this.Head4ExposureTime = head4ExposureTime;
			}

			return true;
		}

		#endregion
	}
}
