using System;
using System.Text.RegularExpressions;
using System.Threading;

namespace BioAssemblyBot.Core.LightController.OmniCure_LX500
{
    /// <summary>
    ///     Command designed to set the active screen of the OmniCure LX500/LX400
    /// </summary>
    public sealed class LX500Command_SetScreen : LX500Command
    {
        private readonly LX500ScreenEnum _screen;

        /// <summary>
        ///     Command designed to set the active screen of the OmniCure LX500/LX400
        /// </summary>
        public LX500Command_SetScreen(LX500ScreenEnum screen)
        {
            _screen = screen;
            // The screen is sent as the integer value of the enum.
            CommandString = Command + "," + (int)screen;
            ResponseRegex = new Regex(Command + @":\s*(?<ScreenNumber>\d*)\s*<CR>", RegexOptions.Compiled);
        }

        protected override string Command => "ENT";

        public override bool HandleResponse(object sender, LX500ReturnValueEventArgs eventArgs)
        {
            var match = ResponseRegex.Match(eventArgs.Response);
            // The pattern allows an empty number, so an empty group is rejected explicitly here.
            if (!match.Success || string.IsNullOrEmpty(match.Groups["ScreenNumber"].Value))
            {
                return false;
            }

            // Enum.TryParse also accepts numbers that are not defined in the enum; such a value
            // simply fails the equality check below.
            if (!Enum.TryParse(match.Groups["ScreenNumber"].Value, out LX500ScreenEnum activeScreen))
            {
                return false;
            }

            // Blocks the handling thread for 1.6 seconds after every parsed reply, even when the
            // screen does not match.
            Thread.Sleep(1600);
            return activeScreen == _screen;
        }
    }

}
