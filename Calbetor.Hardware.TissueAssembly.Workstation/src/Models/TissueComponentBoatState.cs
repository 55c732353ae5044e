/*
 * Boat states parsed by exact name; numbering starts at 1, so 0 names no member.
 */
namespace Calbetor.Hardware.TissueAssembly.Workstation.Models
{
    public enum TissueComponentBoatState
    {
        Idle = 1,
        RAISING,
        LOWERING,
        Loaded,
        TipSoaked
    }
}
