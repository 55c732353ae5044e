/*
 * Drive-number query. It sends the bare symbol and, as a response-bearing command, has its reply
 * read until the closing line and then parsed into a byte.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace Calbetor.Hardware.MotorController.Devices.HaydonKerk.Commands
{
    public sealed class IdeaCommandReadDriveNumber : IdeaCommand<byte>
    {
        private const string _symbol = "k";

        private static readonly string[] _command = { _symbol };

        /// <summary>
        /// The expected reply is two CR-terminated lines: a backtick, the symbol and decimal
        /// digits, then a backtick, the symbol and '#'. Example: "`k3\r`k#\r" yields 3.
        /// </summary>
        private static readonly Regex _responseRegex = new Regex(@"`" + _symbol + @"(?<driveNum>\d+)\r`" + _symbol + @"#\r");

        public override string Symbol => _symbol;

        public override string[] Command => _command;

        public override byte ParseResponse(string response)
        {
            var match = _responseRegex.Match(response);
            if (!match.Success) { throw new InvalidDataException(response); }

            // Digit strings above 255 match the pattern but fail the byte parse, and they throw
            // the same InvalidDataException.
            if (!byte.TryParse(match.Groups["driveNum"].Value, out var payload))
            {
                throw new InvalidDataException(response);
            }

            return payload;
        }
    }
}
