namespace BioAssemblyBot.Core.Physical
{
    /// <summary>
    /// How the HEPA filter is switched: through a robot output or through the GPIO HEPA power output.
    /// </summary>
    public enum HepaFilterControlType
    {
        Robot,
        Gpio,
    }
}
