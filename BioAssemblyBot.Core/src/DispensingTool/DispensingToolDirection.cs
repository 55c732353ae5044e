/*
 * Flow direction of the dispensing tool, Dispense zero and Withdraw one.
 */
namespace BioAssemblyBot.Core.DispensingTool
{
    public enum DispensingToolDirection
    {
        Dispense = 0,
        Withdraw = 1
    }
}
