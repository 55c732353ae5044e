using System;

namespace BioAssemblyBot.Core.LightController.OmniCure_LX500
{
    /// <summary>
    ///     Event argument raised after receiving a value from the LX500/LX400 light controller
    /// </summary>
    public sealed class LX500ReturnValueEventArgs : EventArgs
    {
        /// <summary>
        ///     constructor
        /// </summary>
        /// <param name="command">command returned.</param>
        /// <param name="response">the raw string response being returned as the event argument</param>
        public LX500ReturnValueEventArgs(LX500Command command, string response)
        {
            // Both values are stored as given, without null checks.
            Command = command;
            Response = response;
        }

        /// <summary>
        ///     Gets the return value received from the LX500/LX400 light controller
        /// </summary>
        public string Response { get; }

        /// <summary>
        ///     the command that returned the response
        /// </summary>
        public LX500Command Command { get; }
    }
}
