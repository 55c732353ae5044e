/*
 * Builds the LX500/LX400 run-exposure command from up to four on/off head flags and checks the
 * controller's reply against them. The constructor applies the same rules as the irradiance
 * command: at least one head, and no gaps after head 1. It encodes each given flag as 1 or 0 and
 * stores the request in the inherited fields. HandleResponse reads the reply with the inherited
 * MatchResponse and succeeds only if every requested head matches; on a mismatch it overwrites the
 * fields with what the device reported.
 */
using System;

namespace BioAssemblyBot.Core.LightController.OmniCure_LX500
{
    /// <summary>
    ///     Command designed to set the run exposure of the heads of the OmniCure LX500/LX400
    /// </summary>
    public sealed class LX500Command_SetRunExposure : LX500Command_RunExposure
    {
        #region Constructors

        /// <summary>
        ///     Command designed to set the run exposure of the heads of the OmniCure LX500/LX400
        /// </summary>
        public LX500Command_SetRunExposure(bool? head1RunExposure,
            bool? head2RunExposure = null, bool? head3RunExposure = null, bool? head4RunExposure = null)
        {
            if (head1RunExposure == null && head2RunExposure == null && head3RunExposure == null && head4RunExposure == null)
            {
                throw new NotSupportedException("Can't set RunExposure if there is nothing specified on any head.");
            }

            // Null heads may only trail, so (true, null, false) throws at the head 2 check while
            // (true, false) is accepted.
            if (head1RunExposure == null
                && (head2RunExposure != null || head3RunExposure != null || head4RunExposure != null))
            {
                throw new NotSupportedException("Can't set runExposure 2, 3 or 4 if head 1 intensity is not set.");
            }

            if (head2RunExposure == null
                && (head3RunExposure != null || head4RunExposure != null))
            {
                throw new NotSupportedException("Can't set runExposure 3 or 4 if head 2 runExposure is not set.");
            }

            if (head3RunExposure == null && head4RunExposure != null)
            {
                throw new NotSupportedException("Can't set runExposure intensity if head 3 intensity is not set.");
            }

            // true becomes 1 and false becomes 0, each after two commas, so (true, false) gives
            // Command + ",,1,,0".
            int strIntensityHead1 = head1RunExposure == true ? 1 : 0;
            CommandString = $"{Command},,{strIntensityHead1}";
            if (head2RunExposure != null)
            {
                int strIntensityHead2 = head2RunExposure == true ? 1 : 0;
                CommandString += $",,{strIntensityHead2}";
            }

            if (head3RunExposure != null)
            {
                int strIntensityHead3 = head3RunExposure == true ? 1 : 0;
                CommandString += $",,{strIntensityHead3}";
            }

            if (head4RunExposure != null)
            {
                int strIntensityHead4 = head4RunExposure == true ? 1 : 0;
                CommandString += $",,{strIntensityHead4}";
            }

            Head1RunExposure = head1RunExposure;
            Head2RunExposure = head2RunExposure;
            Head3RunExposure = head3RunExposure;
            Head4RunExposure = head4RunExposure;
        }

        #endregion

        #region Overrides

        public override bool HandleResponse(object sender, LX500ReturnValueEventArgs eventArgs)
        {
            if (!MatchResponse(eventArgs.Response, out bool? head1, out bool? head2, out bool? head3,
                out bool? head4))
            {
                return false;
            }

            // Head 1 is always compared, and a null reported head 1 never equals the non-null
            // request. Heads that were not sent are ignored whatever the device reports for them.
            if (head1 == Head1RunExposure
                && (Head2RunExposure == null || head2 == Head2RunExposure)
                && (Head3RunExposure == null || head3 == Head3RunExposure)
                && (Head4RunExposure == null || head4 == Head4RunExposure))
            {
                return true;
            }

            // The fields keep the request after a successful check and hold the reported flags
            // only after a mismatch.
            Head1RunExposure = head1;
            Head2RunExposure = head2;
            Head3RunExposure = head3;
            Head4RunExposure = head4;
            return false;
        }

        #endregion
    }
}
