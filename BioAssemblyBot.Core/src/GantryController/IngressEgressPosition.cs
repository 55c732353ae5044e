/*
 * Shuttle bay positions; EXTENDED is zero, so the default value means extended.
 */
namespace BioAssemblyBot.Core.GantryController
{
    public enum IngressEgressPosition
    {
        EXTENDED = 0,
        RETRACTED = 1
    }
}
