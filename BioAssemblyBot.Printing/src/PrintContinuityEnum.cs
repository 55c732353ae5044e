/*
 * Enumerates continuity levels: none, within a layer, or full.
 */
namespace BioAssemblyBot.Printing
{
    public enum PrintContinuityEnum
    {
        None,
        Intralayer,
        Full
    }
}
