/*
 * Holds a snapshot of the link controller's state: the current link step, system and safety text,
 * and the current gamepad status. Both are settable without checks and are null until assigned.
 */
namespace BioAssemblyBot.Core.LinkController
{
    public class LinkControllerStatus
    {
        private LinkStatus _currentLinkStatus;

        private BioAssemblyBot.Core.Gamepad.GamepadStatus _currentGamepadStatus;

        public LinkStatus CurrentLinkStatus
        {
            get { return this._currentLinkStatus; }
            set { this._currentLinkStatus = value; }
        }

        public LinkControllerStatus()
        {

        }

        public BioAssemblyBot.Core.Gamepad.GamepadStatus CurrentGamepadStatus
        {
            get { return this._currentGamepadStatus; }
            set { this._currentGamepadStatus = value; }
        }


    }
}
