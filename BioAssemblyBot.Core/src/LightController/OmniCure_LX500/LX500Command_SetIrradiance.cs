/*
 * Builds the LX500/LX400 set-irradiance command string from up to four head values and checks the
 * controller's reply against them. The constructor rejects requests with no head set, requests
 * with a gap in the heads (a later head set while an earlier one is null), and values outside
 * their head's inclusive min/max. It then writes the values, rounded to two decimals, after the
 * inherited Command. HandleResponse reads all four reported heads from the reply with the
 * inherited regex and compares them with the requested ones. It then replaces the stored values
 * with the reported ones, so the fields hold the request before the reply and the device's values
 * after it.
 */
using System;
using System.Globalization;

namespace BioAssemblyBot.Core.LightController.OmniCure_LX500
{
    /// <summary>
    ///     Command designed to set the irradiance of the OmniCure LX500/LX400
    /// </summary>
    public class LX500Command_SetIrradiance : LX500Command_Irradiance
    {
        #region Public Fields

        /// <summary>
        /// Holds the requested irradiance for head 1 until HandleResponse reaches its final step,
        /// then the value the controller reported; null means the head was left out of the command.
        /// </summary>
        public float? Head1Irradiance;

        public float? Head2Irradiance;

        public float? Head3Irradiance;

        public float? Head4Irradiance;

        #endregion

        #region Constructors

        public LX500Command_SetIrradiance(float minimumIrradianceHead1Allowed, float minimumIrradianceHead2Allowed,
            float minimumIrradianceHead3Allowed, float minimumIrradianceHead4Allowed,
            float maximumIrradianceHead1Allowed, float maximumIrradianceHead2Allowed,
            float maximumIrradianceHead3Allowed, float maximumIrradianceHead4Allowed,
            float? head1Irradiance,
            float? head2Irradiance = null,
            float? head3Irradiance = null,
            float? head4Irradiance = null)
        {
            // At least one head must be given; if all four are null, this throws before any range
            // check.
            if (head1Irradiance == null &&
                head2Irradiance == null &&
                head3Irradiance == null &&
                head4Irradiance == null)
            {
                throw new NotSupportedException("Can't set irradiance if there is no irradiance specified on any head.");
            }

            // Heads must be given as a prefix starting at head 1, so null heads may only trail.
            // For example, (5, null, 3) fails at the head 2 check, while (5, 3) sends two values.
            if (head1Irradiance == null &&
                (head2Irradiance != null ||
                head3Irradiance != null ||
                head4Irradiance != null))
            {
                throw new NotSupportedException("Can't set irradiance on head 2, 3 or 4 if head 1 irradiance is not set.");
            }

            if (head2Irradiance == null &&
                (head3Irradiance != null ||
                 head4Irradiance != null))
            {
                throw new NotSupportedException("Can't set irradiance on head 3 or 4 if head 2 irradiance is not set.");
            }

            if (head3Irradiance == null &&
                head4Irradiance != null)
            {
                throw new NotSupportedException("Can't set irradiance on head 4 if head 3 irradiance is not set.");
            }

            // Bounds are inclusive, so a value equal to its head's minimum or maximum passes. Only
            // non-null heads are checked, so the limits of heads that were left out do not matter.
            if (head1Irradiance != null && (head1Irradiance > maximumIrradianceHead1Allowed || head1Irradiance < minimumIrradianceHead1Allowed))
            {
                throw new NotSupportedException("Head 1 irradiance must be between " + minimumIrradianceHead1Allowed + " and " +
                                                maximumIrradianceHead1Allowed + ", current setting is : " + head1Irradiance + ".");
            }

            if (head2Irradiance != null && (head2Irradiance > maximumIrradianceHead2Allowed || head2Irradiance < minimumIrradianceHead2Allowed))
            {
                throw new NotSupportedException("Head 2 irradiance must be between " + minimumIrradianceHead2Allowed + " and " +
                                                maximumIrradianceHead2Allowed + ", current setting is : " + head2Irradiance + ".");
            }

            if (head3Irradiance != null && (head3Irradiance > maximumIrradianceHead3Allowed || head3Irradiance < minimumIrradianceHead3Allowed))
            {
                throw new NotSupportedException("Head 3 irradiance must be between " + minimumIrradianceHead3Allowed + " and " +
                                                maximumIrradianceHead3Allowed + ", current setting is : " + head3Irradiance + ".");
            }

            if (head4Irradiance != null && (head4Irradiance > maximumIrradianceHead4Allowed || head4Irradiance < minimumIrradianceHead4Allowed))
            {
                throw new NotSupportedException("Head 4 irradiance must be between " + minimumIrradianceHead4Allowed + " and " +
                                                maximumIrradianceHead4Allowed + ", current setting is : " + head4Irradiance + ".");
            }

            // Head 1 is non-null by this point because of the checks above. Strings are built for
            // every head, but only the non-null heads are appended below.
            string strHead1 = ConvertToNumberOrOffString(minimumIrradianceHead1Allowed, head1Irradiance);
            string strHead2 = ConvertToNumberOrOffString(minimumIrradianceHead2Allowed, head2Irradiance);
            string strHead3 = ConvertToNumberOrOffString(minimumIrradianceHead3Allowed, head3Irradiance);
            string strHead4 = ConvertToNumberOrOffString(minimumIrradianceHead4Allowed, head4Irradiance);

            Head1Irradiance = head1Irradiance;
            Head2Irradiance = head2Irradiance;
            Head3Irradiance = head3Irradiance;
            Head4Irradiance = head4Irradiance;

            // Each value follows two commas, so head1 = 12.3456 and head2 = 5 give Command +
            // ",,12.35,,5". Heads after the last non-null one are not sent at all.
            CommandString = Command + ",," + strHead1;
            if (head2Irradiance != null)
            {
                CommandString += ",," + strHead2;
            }
            if (head3Irradiance != null)
            {
                CommandString += ",," + strHead3;
            }
            if (head4Irradiance != null)
            {
                CommandString += ",," + strHead4;
            }
        }

        #endregion

        #region Overrides

        /// <summary>
        /// Returns true only when the reply matches the pattern, all four head groups parse, and
        /// every requested head that is neither null nor zero is within 0.01 of its reported value.
        /// </summary>
        public override bool HandleResponse(object sender, LX500ReturnValueEventArgs eventArgs)
        {
            var match = ResponseRegex.Match(eventArgs.Response);
            if (!match.Success)
            {
                return false;
            }

            // All four groups must parse even if fewer heads were sent. A failure here returns
            // false and leaves the stored requested values unchanged.
            if (!ParseMatch(match, "Head1", out float head1Irradiance))
            {
                return false;
            }

            if (!ParseMatch(match, "Head2", out float head2Irradiance))
            {
                return false;
            }

            if (!ParseMatch(match, "Head3", out float head3Irradiance))
            {
                return false;
            }

            if (!ParseMatch(match, "Head4", out float head4Irradiance))
            {
                return false;
            }

            bool response = true;
            // A requested value of exactly 0 is not compared, so any reported value passes for
            // that head. For example, requested 10 with reported 10.005 differs by 0.005 and
            // passes, while reported 10.02 differs by 0.02 and fails. The else-if chain stops at
            // the first failing head, which gives the same result as checking them all.
            if (Head1Irradiance != null &&
                Head1Irradiance != 0 &&
                Math.Abs(head1Irradiance - (float)Head1Irradiance) > 0.01f)
            {
                response = false;
            }
            else if (Head2Irradiance != null &&
                     Head2Irradiance != 0 &&
                     Math.Abs(head2Irradiance - (float)Head2Irradiance) > 0.01f)
            {
                response = false;
            }
            else if (Head3Irradiance != null &&
                     Head3Irradiance != 0 &&
                     Math.Abs(head3Irradiance - (float)Head3Irradiance) > 0.01f)
            {
                response = false;
            }
            else if (Head4Irradiance != null &&
                     Head4Irradiance != 0 &&
                     Math.Abs(head4Irradiance - (float)Head4Irradiance) > 0.01f)
            {
                response = false;
            }

            // The stored values are replaced by the reported ones whether or not they matched,
            // including heads that were not in the command.
            Head1Irradiance = head1Irradiance;
            Head2Irradiance = head2Irradiance;
            Head3Irradiance = head3Irradiance;
            Head4Irradiance = head4Irradiance;
            return response;
        }

        #endregion

        #region Private Static Members

        private static string ConvertToNumberOrOffString(float min, float? value)
        {
            if (value != null)
            {
                // Rounded to two decimals, matching the 0.01 tolerance used when checking the
                // reply; ToString uses the invariant culture.
                return Math.Round((float)value, 2).ToString(CultureInfo.InvariantCulture);
            }

            return min.ToString(CultureInfo.InvariantCulture);
        }

        #endregion
    }
}
