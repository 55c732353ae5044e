/*
 * Turns one raw pipette reply string into a PipetteResponse, or throws if any part is malformed.
 * Parse finds the '/' that opens the reply block, then the end-of-response character after it,
 * then the newline after that. It reads a one-digit address and a status letter at fixed offsets
 * from the '/', and maps the letter to an error code plus a busy flag. The text between the status
 * letter and the end-of-response character becomes the data string. The TCP client calls Parse
 * once per reply, after reading up to the first newline.
 */
using System;
using System.IO;

namespace BioAssemblyBot.Tools.Pipette
{
    public sealed class PipetteDtResponseParser
    {
        /// <summary>
        /// The three offsets are counted from the '/' index. For "/0`123\x03\n" the '/' is at 0,
        /// the address '0' at 1, the status '`' at 2 and the data "123" starts at 3.
        /// </summary>
        private const Int32 _addressCharOffset = 1;
        private const Int32 _statusCharOffset = 2;
        private const Int32 _dataStartOffset = 3;
        /// <summary>
        /// This is the shortest reply with no data, '/' plus address, status, end-of-response and
        /// newline, as in "/0`\x03\n".
        /// </summary>
        private const Int32 _minimumReplyLength = 5;
        private const Char _startReplyBlockChar = '/';
        /// <summary>
        /// ASCII ETX control character, which marks where the data field ends.
        /// </summary>
        private const Char _endResponseChar = '\x03';
        private const Char _endReplyBlockChar = '\n';

        public static PipetteResponse Parse(String rawReply)
        {
            // Null and empty input both throw ArgumentNullException.
            if (String.IsNullOrEmpty(rawReply))
            {
                throw new ArgumentNullException(nameof(rawReply));
            }

            if (rawReply.Length < _minimumReplyLength)
            {
                throw new ArgumentException($"Invalid pipette reply '{rawReply}");
            }

            // Any text before the first '/' is skipped here and is kept only in the Raw copy.
            Int32 startReplyBlockIndex = rawReply.IndexOf(_startReplyBlockChar);

            if (startReplyBlockIndex < 0)
            {
                throw new InvalidDataException($"Could not find reply block start character in pipette "
                                               + $"reply '{rawReply}'");
            }

            // The search starts at the '/', so an end-of-response character that appears earlier
            // in the string is ignored.
            Int32 endResponseIndex = rawReply.IndexOf(_endResponseChar, startReplyBlockIndex);

            if (endResponseIndex < 0)
            {
                throw new InvalidDataException($"Could not find end-of-response character in pipette "
                                               + $"reply '{rawReply}'");
            }

            // The newline only has to exist at or after the end-of-response character; its index
            // is not used again.
            Int32 endReplyBlockIndex = rawReply.IndexOf(_endReplyBlockChar, endResponseIndex);

            if (endReplyBlockIndex < 0)
            {
                throw new InvalidDataException($"Could not find end-of-reply character in pipette reply "
                                               + $"'{rawReply}'");
            }

            Int32 address = -1;

            // Both offsets are in range here: the ETX lies after the '/' and the newline after the
            // ETX, so the string has at least two characters past the '/'.
            if (Char.IsDigit(rawReply[startReplyBlockIndex + _addressCharOffset]))
            {
                // Subtracting '0' turns an ASCII digit into its value, so '3' gives address 3.
                // Only one character is read, so addresses run from 0 to 9.
                address = rawReply[startReplyBlockIndex + _addressCharOffset] - '0';
            }
            else
            {
                throw new InvalidDataException($"Invalid address in pipette reply '{rawReply}");
            }

            Char statusChar = rawReply[startReplyBlockIndex + _statusCharOffset];
            PipetteErrorCode errorCode;
            Boolean isBusy;

            // An uppercase letter (or '@') means busy, and the matching lowercase letter (or '`')
            // means the same error while idle. Letters 'A' to 'S' map in order to enum values 1 to
            // 19. For 'c', the error is InvalidOperand (3) and isBusy is false.
            switch (statusChar)
            {
                case '@':
                    errorCode = PipetteErrorCode.NoError;
                    isBusy = true;
                    break;
                case '`':
                    errorCode = PipetteErrorCode.NoError;
                    isBusy = false;
                    break;
                case 'A':
                    errorCode = PipetteErrorCode.InitializationFailure;
                    isBusy = true;
                    break;
                case 'a':
                    errorCode = PipetteErrorCode.InitializationFailure;
                    isBusy = false;
                    break;
                case 'B':
                    errorCode = PipetteErrorCode.InvalidCommand;
                    isBusy = true;
                    break;
                case 'b':
                    errorCode = PipetteErrorCode.InvalidCommand;
                    isBusy = false;
                    break;
                case 'C':
                    errorCode = PipetteErrorCode.InvalidOperand;
                    isBusy = true;
                    break;
                case 'c':
                    errorCode = PipetteErrorCode.InvalidOperand;
                    isBusy = false;
                    break;
                case 'D':
                    errorCode = PipetteErrorCode.PressureSensorFault;
                    isBusy = true;
                    break;
                case 'd':
                    errorCode = PipetteErrorCode.PressureSensorFault;
                    isBusy = false;
                    break;
                case 'E':
                    errorCode = PipetteErrorCode.OverPressure;
                    isBusy = true;
                    break;
                case 'e':
                    errorCode = PipetteErrorCode.OverPressure;
                    isBusy = false;
                    break;
                case 'F':
                    errorCode = PipetteErrorCode.LldError;
                    isBusy = true;
                    break;
                case 'f':
                    errorCode = PipetteErrorCode.LldError;
                    isBusy = false;
                    break;
                case 'G':
                    errorCode = PipetteErrorCode.NotInitialized;
                    isBusy = true;
                    break;
                case 'g':
                    errorCode = PipetteErrorCode.NotInitialized;
                    isBusy = false;
                    break;
                case 'H':
                    errorCode = PipetteErrorCode.TipEjectError;
                    isBusy = true;
                    break;
                case 'h':
                    errorCode = PipetteErrorCode.TipEjectError;
                    isBusy = false;
                    break;
                case 'I':
                    errorCode = PipetteErrorCode.PlungerOverload;
                    isBusy = true;
                    break;
                case 'i':
                    errorCode = PipetteErrorCode.PlungerOverload;
                    isBusy = false;
                    break;
                case 'J':
                    errorCode = PipetteErrorCode.TipLoss;
                    isBusy = true;
                    break;
                case 'j':
                    errorCode = PipetteErrorCode.TipLoss;
                    isBusy = false;
                    break;
                case 'K':
                    errorCode = PipetteErrorCode.CanBusFail;
                    isBusy = true;
                    break;
                case 'k':
                    errorCode = PipetteErrorCode.CanBusFail;
                    isBusy = false;
                    break;
                case 'L':
                    errorCode = PipetteErrorCode.InvalidChecksum;
                    isBusy = true;
                    break;
                case 'l':
                    errorCode = PipetteErrorCode.InvalidChecksum;
                    isBusy = false;
                    break;
                case 'M':
                    errorCode = PipetteErrorCode.EepromFault;
                    isBusy = true;
                    break;
                case 'm':
                    errorCode = PipetteErrorCode.EepromFault;
                    isBusy = false;
                    break;
                case 'N':
                    errorCode = PipetteErrorCode.NotImplemented;
                    isBusy = true;
                    break;
                case 'n':
                    errorCode = PipetteErrorCode.NotImplemented;
                    isBusy = false;
                    break;
                case 'O':
                    errorCode = PipetteErrorCode.CommandOverflow;
                    isBusy = true;
                    break;
                case 'o':
                    errorCode = PipetteErrorCode.CommandOverflow;
                    isBusy = false;
                    break;
                case 'P':
                    errorCode = PipetteErrorCode.CloggedTip;
                    isBusy = true;
                    break;
                case 'p':
                    errorCode = PipetteErrorCode.CloggedTip;
                    isBusy = false;
                    break;
                case 'Q':
                    errorCode = PipetteErrorCode.AirInFluid;
                    isBusy = true;
                    break;
                case 'q':
                    errorCode = PipetteErrorCode.AirInFluid;
                    isBusy = false;
                    break;
                case 'R':
                    errorCode = PipetteErrorCode.BubblesOrFoamInFluid;
                    isBusy = true;
                    break;
                case 'r':
                    errorCode = PipetteErrorCode.BubblesOrFoamInFluid;
                    isBusy = false;
                    break;
                case 'S':
                    errorCode = PipetteErrorCode.OperationVolumeError;
                    isBusy = true;
                    break;
                case 's':
                    errorCode = PipetteErrorCode.OperationVolumeError;
                    isBusy = false;
                    break;
                // Any other character throws, including digits, ETX and letters past 's'. A reply
                // with this status never reaches the data step.
                default:
                    throw new InvalidDataException($"Unexpected pipette error code '{statusChar}'");
            }

            String data = String.Empty;
            // Status is never ETX here, so the ETX lies at least three places past the '/' and the
            // length is zero or more. For "/0`123\x03\n" it is 6 - (0 + 3) = 3, giving data "123".
            Int32 dataLength = endResponseIndex - (startReplyBlockIndex + _dataStartOffset);

            // With no characters between the status and the ETX, the length is 0 and data stays
            // empty.
            if (dataLength > 0)
            {
                data = rawReply.Substring(startReplyBlockIndex + _dataStartOffset, dataLength);
            }

            // The whole input is passed on as Raw, including any leading text and the trailing
            // newline.
            return new PipetteResponse(rawReply, address, isBusy, errorCode, data);
        }
    }
}
