/*
 * Tissue gripper settings: priming Enabled (0, the default) or Disabled, and pump Push, Pull or
 * Stop.
 */
namespace BioAssemblyBot.Core.Orchestration.TissueAssembly
{
    public enum TissueGripperPrimingEnablement
    {
        Enabled,
        Disabled,
    }

    public enum TissueGripperPumpOperation
    {
        Push,
        Pull,
        Stop,
    }
}
