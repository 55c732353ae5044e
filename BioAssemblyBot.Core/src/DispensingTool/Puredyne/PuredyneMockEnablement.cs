/*
 * Switch for the Puredyne mock, Disabled zero and Enabled one.
 */
namespace BioAssemblyBot.Core.DispensingTool.Puredyne
{
    public enum PuredyneMockEnablement
    {
        Disabled = 0,
        Enabled = 1
    }
}
