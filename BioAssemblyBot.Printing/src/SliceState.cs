/*
 * Enumerates slice readiness states, with Invalid as the zero default.
 */
namespace BioAssemblyBot.Printing
{
    public enum SliceState
    {
        Invalid,
        NotReady,
        Failed,
        Ready
    }
}
