/*
 * Whether dispensing starts immediately (zero) or waits for an input (one).
 */
namespace BioAssemblyBot.Core.DispensingTool
{
    public enum DispensingToolStart
    {
        Immediately = 0,
        WaitForInput = 1
    }
}
