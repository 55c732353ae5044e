/*
 * Stores one settable reference, CurrentGamepadStatus, with no further logic; it stays null until
 * a caller assigns it.
 */
using BioAssemblyBot.Core.Gamepad;

namespace BioAssemblyBot.Core.LinkController
{
    public class GamepadLinkStatus
    {
        private BioAssemblyBot.Core.LinkController.GamepadLinkStatus _currentGamepadStatus;

        public GamepadLinkStatus()
        {
        }

        public GamepadLinkStatus CurrentGamepadStatus
        {
            get => _currentGamepadStatus;
            set => _currentGamepadStatus = value;
        }
    }
}
