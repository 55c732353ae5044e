/*
 * Tool kinds the storage bay reports; UNKNOWN stands when no tool is held.
 */
namespace Calbetor.Hardware.TissueAssembly.Workstation.Models
{
    public enum TissueAssemblyStorageBayToolType
    {
        UNKNOWN,
        AmbientTissueGripper
    }
}
