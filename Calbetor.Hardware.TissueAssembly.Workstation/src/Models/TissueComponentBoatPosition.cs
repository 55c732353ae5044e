/*
 * Boat positions parsed by exact name; numbering starts at 1, so 0 names no member.
 */
namespace Calbetor.Hardware.TissueAssembly.Workstation.Models
{
    public enum TissueComponentBoatPosition
    {
        UNKNOWN = 1,
        RAISED,
        LOWERED,
        Picking,
        Retracted,
        WasteBay,
        AlignedMain
    }
}
