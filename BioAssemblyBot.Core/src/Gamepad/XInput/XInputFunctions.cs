/*
 * Binds XInputGetState from Xinput1_4.dll; it fills the state passed by reference and returns a
 * Win32 status code.
 */
using System.Runtime.InteropServices;

namespace BioAssemblyBot.Core.Gamepad.XInput
{
    public static class XInputFunctions
    {
        [DllImport("Xinput1_4.dll", EntryPoint = "XInputGetState")]
        public static extern uint XInputGetState(uint userIndex, ref XInputState state);
    }
}
