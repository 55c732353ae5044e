/*
 * Builds an SLV command that sets intensity percentages for one to four heads, and checks the
 * reply. The constructor takes a minimum percentage for each head plus the requested values,
 * rejects anything out of range with NotSupportedException, and writes each value into the command
 * text as a three-digit string. HandleResponse parses four reported values with the reply pattern
 * and copies them into the public per-head intensity fields. The constructor never sets those
 * fields, so they read zero until a successful reply.
 */
namespace BioAssemblyBot.Core.LightController.OmniCure_LX500
{
	using System;
	using System.Text.RegularExpressions;

	/// <summary>
	/// 	Sets the current setting for intensity.
	/// </summary>
	/// <remarks>
	/// 	<para>
	/// 		This value is the percentage of the total capable <see cref="LX500Command_GetIrradiance">irradiance</see>
	/// 		delivered to the camera during the flash (see also
	/// 		<see cref="LX500Command_GetExposureTime">exposure</see>).  The value is delivered to the camera corrected
	/// 		in relation to bandwidth restrictions imposed by the UV cut-on filter (see
	/// 		<see cref="LX500Command_GetMinimumIntensityPercentage"/>).
	/// 	</para>
	/// </remarks>
	public class LX500Command_SetIntensity
		: LX500Command_Intensity
	{
		#region Constructors

		public LX500Command_SetIntensity(int minimumIntensityHead1Allowed,
											  int minimumIntensityHead2Allowed,
											  int minimumIntensityHead3Allowed,
											  int minimumIntensityHead4Allowed,
											  int? head1Intensity,
											  int? head2Intensity = null,
											  int? head3Intensity = null,
											  int? head4Intensity = null)
		{
			// Each minimum must lie in [0..100]; it then becomes the lower bound for that head's
			// intensity, so a minimum of 50 admits 50 to 100.
			if (minimumIntensityHead1Allowed < 0 || minimumIntensityHead1Allowed > 100)
			{
				throw new NotSupportedException(string.Format("Minimum intensity percentage for head1 {0} is not within the allowable range of [0..100].", minimumIntensityHead1Allowed));
			} if (minimumIntensityHead2Allowed < 0 || minimumIntensityHead2Allowed > 100)
			{
				throw new NotSupportedException(string.Format("Minimum intensity percentage for head2 {0} is not within the allowable range of [0..100].", minimumIntensityHead2Allowed));
			} if (minimumIntensityHead3Allowed < 0 || minimumIntensityHead3Allowed > 100)
			{
				throw new NotSupportedException(string.Format("Minimum intensity percentage for head3 {0} is not within the allowable range of [0..100].", minimumIntensityHead3Allowed));
			} if (minimumIntensityHead4Allowed < 0 || minimumIntensityHead4Allowed > 100)
			{
				throw new NotSupportedException(string.Format("Minimum intensity percentage for head4 {0} is not within the allowable range of [0..100].", minimumIntensityHead4Allowed));
			} if (!head1Intensity.HasValue && !head2Intensity.HasValue && !head3Intensity.HasValue && !head4Intensity.HasValue)
			{
				throw new NotSupportedException("At least one head's intensity value must be set with this Light Control command.");
			}

			// Given intensities must form a prefix starting at head1, so a null head may only be
			// followed by null heads. With the all-null check above, head1 always has a value, so
			// head1Intensity.Value below does not throw.
			if (!head1Intensity.HasValue)
			{
				if (head2Intensity.HasValue || head3Intensity.HasValue || head4Intensity.HasValue)
				{
					throw new NotSupportedException("When not setting an intensity value for head1, heads [2..4] must not be set.");
				}
			}

			if (!head2Intensity.HasValue)
			{
				if (head3Intensity.HasValue || head4Intensity.HasValue)
				{
					throw new NotSupportedException("When not setting an intensity value for head2, heads [3..4] must not be set.");
				}
			}

			if (!head3Intensity.HasValue)
			{
				if (head4Intensity.HasValue)
				{
					throw new NotSupportedException("When not setting an intensity value for head3, head4 must not be set.");
				}
			}

			// Only given heads are checked, each against its own minimum and 100; for example, a
			// minimum of 50 with an intensity of 40 throws, while 50 passes.
			if (head1Intensity.HasValue && (head1Intensity < minimumIntensityHead1Allowed || head1Intensity > 100))
			{
				throw new NotSupportedException(string.Format("The intesity percentage {0} is not within the allowable range of [{0}..100] for head1.", minimumIntensityHead1Allowed));
			}

			if (head2Intensity.HasValue && (head2Intensity < minimumIntensityHead2Allowed || head2Intensity > 100))
			{
				throw new NotSupportedException(string.Format("The intesity percentage {0} is not within the allowable range of [{0}..100] for head2.", minimumIntensityHead2Allowed));
			}

			if (head3Intensity.HasValue && (head3Intensity < minimumIntensityHead3Allowed || head3Intensity > 100))
			{
				throw new NotSupportedException(string.Format("The intesity percentage {0} is not within the allowable range of [{0}..100] for head3.", minimumIntensityHead3Allowed));
			}

			if (head4Intensity.HasValue && (head4Intensity < minimumIntensityHead4Allowed || head4Intensity > 100))
			{
				throw new NotSupportedException(string.Format("The intesity percentage {0} is not within the allowable range of [{0}..100] for head4.", minimumIntensityHead4Allowed));
			}

			// This replaces the pattern the base constructor already set.
			this.ResponseRegex = new Regex(this.Command + @"\s+(?<Head1>[\d]+)\s+(?<Head2>[\d]+)\s+(?<Head3>[\d]+)\s+(?<Head4>[\d]+)\r", RegexOptions.Compiled);

			// The first value follows the command after one space, so an intensity of 75 gives SLV
			// 075.
			var head1IntensityString = ToIntensityFormStringUsedByLX500(head1Intensity.Value);

			this.CommandString = this.Command + " " + head1IntensityString;

			// The first null head ends the constructor early, which drops no values because every
			// later head is null too.
			if (!head2Intensity.HasValue)
			{
				return;
			}

			var head2IntensityString = ToIntensityFormStringUsedByLX500(head2Intensity.Value);

			// Each further value is appended after a carriage return rather than a space; with 75
			// and 5 the text becomes SLV 075, a carriage return, then 005.
			this.CommandString = this.CommandString + "\r" + head2IntensityString;

			if (!head3Intensity.HasValue)
			{
				return;
			}

			var head3IntensityString = ToIntensityFormStringUsedByLX500(head3Intensity.Value);

			this.CommandString = this.CommandString + "\r" + head3IntensityString;

			if (!head4Intensity.HasValue)
			{
				return;
			}

			var head4IntensityString = ToIntensityFormStringUsedByLX500(head4Intensity.Value);

			this.CommandString = this.CommandString + "\r" + head4IntensityString;
		}

		#endregion

		#region Properties

		public int Head1Intensity;

		public int Head2Intensity;

		public int Head3Intensity;

		public int Head4Intensity;

		#endregion

		#region Methods

		public override bool HandleResponse(object sender, LX500ReturnValueEventArgs eventArgs)
		{
			// R SLV\r
			var match = this.ResponseRegex.Match(eventArgs.Response);

			if (!match.Success)
			{
				return false;
			}

			int head1Intensity, head2Intensity, head3Intensity, head4Intensity;

			// All four groups must parse before any field is touched, so a failed parse returns
			// false and keeps the previous values.
			if (!ParseMatch(match, "Head1", out head1Intensity))
			{
				return false;
			}

			if (!ParseMatch(match, "Head2", out head2Intensity))
			{
				return false;
			}

			if (!ParseMatch(match, "Head3", out head3Intensity))
			{
				return false;
			}

			if (!ParseMatch(match, "Head4", out head4Intensity))
			{
				return false;
			}

			// After this block the fields equal the reported values whether or not they differed;
			// for example, a reply of 100 for head1 leaves Head1Intensity at 100.
			if (head1Intensity != this.Head1Intensity
				|| head2Intensity != this.Head2Intensity
				|| head3Intensity != this.Head3Intensity
				|| head4Intensity != this.Head4Intensity)
			{
				this.Head1Intensity = head1Intensity;
				this.Head2Intensity = head2Intensity;
				this.Head3Intensity = head3Intensity;
				this.Head4Intensity = head4Intensity;
			}

			return true;
		}

		/// <summary>
		/// Pads to three digits with leading zeros: 5 gives 005, 75 gives 075, and 100 stays 100.
		/// </summary>
		private static string ToIntensityFormStringUsedByLX500(int intensity)
		{
			return intensity.ToString("000");
		}

		#endregion
	}
}
