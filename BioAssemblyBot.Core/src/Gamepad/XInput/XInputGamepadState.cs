/*
 * Managed mirror of the native gamepad record, so field order and sizes must match it for
 * marshalling; triggers are bytes and stick axes signed shorts.
 */
namespace BioAssemblyBot.Core.Gamepad.XInput
{
    public struct XInputGamepadState
    {
        public ushort Buttons;
        public byte TriggerLeft;
        public byte TriggerRight;
        public short ThumbLeftX;
        public short ThumbLeftY;
        public short ThumbRightX;
        public short ThumbRightY;
    }
}
