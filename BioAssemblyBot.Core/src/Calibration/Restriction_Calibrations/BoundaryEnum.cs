/*
 * Names boundary areas: cage, left and right storage bays, and stage, with Unknown first as
 * default.
 */
namespace BioAssemblyBot.Core.Calibration.Restriction_Calibrations
{
    public enum BoundaryEnum
    {
        Unknown,
        Cage,
        LeftStorageBay,
        RightStorageBay,
        Stage
    }
}
