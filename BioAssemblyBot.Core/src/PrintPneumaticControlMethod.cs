/*
 * Pneumatic print control choices; Unknown is zero, the default.
 */
namespace BioAssemblyBot.Core
{
    public enum PrintPneumaticControlMethod
    {
        Unknown,
        Overprint,
        Underprint
    }
}
