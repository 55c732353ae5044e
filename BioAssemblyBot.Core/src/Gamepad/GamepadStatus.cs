/*
 * A plain mutable holder for a gamepad's enabled and connected flags, both false until set.
 */
namespace BioAssemblyBot.Core.Gamepad
{
    public class GamepadStatus
    {
        private bool _isEnabled;
        private bool _isConnected;

        public GamepadStatus()
        {
        }

        public bool IsEnabled { get => _isEnabled; set => _isEnabled = value; }
        public bool IsConnected { get => _isConnected; set => _isConnected = value; }
    }
}
