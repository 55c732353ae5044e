namespace QuaviDex.Printing
{
    /// <summary>
    /// Console commands of the Smoothieboard firmware.
    /// </summary>
    public static class SmoothieboardCommandCodes
    {
        /// <summary>
        /// Restarts the board; its reply names the firmware ("smoothie").
        /// </summary>
        public const string RESET = "reset";
    }
}
