/*
 * Firmware-version query. It sends the bare symbol, and its reply is parsed into the version text.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace Calbetor.Hardware.MotorController.Devices.HaydonKerk.Commands
{
    public sealed class IdeaCommandReadFirmwareVersion : IdeaCommand<string>
    {
        private const string _symbol = "v";

        private static readonly string[] _command = { _symbol };

        /// <summary>
        /// The version is every character up to the first CR on the echoed line, followed by the
        /// "`v#" closing line.
        /// </summary>
        private static readonly Regex _responseRegex = new Regex(@"`" + _symbol + @"(?<version>[^\r]+)\r`" + _symbol + @"#\r");

        public override string Symbol => _symbol;

        public override string[] Command => _command;

        public override string ParseResponse(string response)
        {
            var match = _responseRegex.Match(response);
            if (!match.Success) { throw new InvalidDataException("Bad response '" + response + "'."); }

            // The text is returned as sent, with no trimming and no format check.
            return match.Groups["version"].Value;
        }
    }
}
