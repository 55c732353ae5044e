/*
 * Status codes returned by XInputGetState: zero for success, plus empty and device-not-connected
 * codes.
 */
namespace BioAssemblyBot.Core.Gamepad.XInput
{
    public static class XInputErrors
    {
        public const uint Success = 0u;
        public const uint Empty = 4306u;
        public const uint DeviceNotConnected = 1167u;
    }
}
