/*
 * Lists two status update modes, Push and Poll, defaulting to Push.
 */
namespace BioAssemblyBot.Core.Calibration.Microcontroller
{
    public enum StatusUpdateMode
    {
        Push,
        Poll
    }
}
