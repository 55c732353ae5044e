namespace QuaviDex.Basic
{
    using System;

    /// <summary>
    ///     The members of the Basic device that the board scanner and the dry run use.
    /// </summary>
    public sealed partial class QuaviDexBasic
    {
        /// <summary>
        ///     Gets or sets a value indicating whether the board scanner saw this device removed.
        /// </summary>
        public bool IsMarkedForDeletion { get; set; }

        /// <summary>
        ///     Gets the number the scanner sorts devices by: the COM port number, 0 when there is none.
        /// </summary>
        public int QuaviDexNumber => QuaviDexHardware.ComPortNumber ?? 0;

        /// <summary>
        ///     Tells whether a command ends without hardware: homing (G28, G28.0, G36) and tip
        ///     detection (M8) wait on end stops and sensors, so a dry run leaves them out.
        /// </summary>
        /// <param name="command">One line of G-code.</param>
        /// <returns>False for the commands that wait on a sensor.</returns>
        public static bool IsFiniteCommand(string command)
        {
            var code = command.TrimStart().Split(' ')[0];
            return !code.StartsWith("G28", StringComparison.Ordinal) && code != "G36" && code != "M8";
        }
    }
}
