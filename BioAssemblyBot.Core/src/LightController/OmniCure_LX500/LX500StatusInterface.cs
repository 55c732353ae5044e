/*
 * LX500 status contract exposing just a critical-error check.
 */
namespace BioAssemblyBot.Core.LightController.OmniCure_LX500
{
    public interface LX500StatusInterface
    {
        bool HasCriticalError();
    }
}
