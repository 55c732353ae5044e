/*
 * Bit masks for XInput buttons, one bit each, tested with a bitwise AND against a buttons word.
 * Y's value of 0x8000 fits only the unsigned type.
 */
namespace BioAssemblyBot.Core.Gamepad.XInput
{
    public sealed class XInputButtons
    {
        public const ushort DigitalPadUp = 0x0001;
        public const ushort DigitalPadDown = 0x0002;
        public const ushort DigitalPadLeft = 0x0004;
        public const ushort DigitalPadRight = 0x0008;

        public const ushort Start = 0x0010;
        public const short Back = 0x0020;

        public const short ThumbLeft = 0x0040;
        public const short ThumbRight = 0x0080;

        public const short ShoulderLeft = 0x0100;
        public const ushort ShoulderRight = 0x0200;

        public const ushort A = 0x1000;
        public const ushort B = 0x2000;
        public const ushort X = 0x4000;
        public const ushort Y = 0x8000;
    }
}
