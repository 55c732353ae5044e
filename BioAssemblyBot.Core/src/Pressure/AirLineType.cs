namespace BioAssemblyBot.Core.Pressure
{
    /// <summary>
    /// The two air lines of the regulator; an AirLineSetting's AirLine index 0 is the primary line
    /// and 1 the secondary.
    /// </summary>
    public enum AirLineType
    {
        Primary = 0,
        Secondary = 1
    }
}
