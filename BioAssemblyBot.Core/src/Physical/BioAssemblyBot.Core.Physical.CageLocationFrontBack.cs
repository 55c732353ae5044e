/*
 * Front or back position in the cage; Unknown is the default.
 */
namespace BioAssemblyBot.Core.Physical
{
    public enum CageLocationFrontBack
    {
        Unknown,
        OutsideOfCage,
        Front,
        Back,
    }
}
