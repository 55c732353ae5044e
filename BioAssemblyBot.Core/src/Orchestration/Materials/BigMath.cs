namespace BioAssemblyBot.Core
{
    /// <summary>
    /// Range checks for values sent to devices as fixed-size integers.
    /// </summary>
    internal static class BigMath
    {
        /// <summary>
        /// True when the value fits a 16-bit unsigned integer (0 to 65535).
        /// </summary>
        public static bool IsMapped(double value)
        {
            return value >= ushort.MinValue && value <= ushort.MaxValue;
        }
    }
}
