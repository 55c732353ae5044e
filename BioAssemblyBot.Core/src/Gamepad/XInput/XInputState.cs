/*
 * Native state record filled by reference; field order must match the native layout.
 */
namespace BioAssemblyBot.Core.Gamepad.XInput
{
    public struct XInputState
    {
        public uint PacketNumber;
        public XInputGamepadState GamepadState;
    }
}
