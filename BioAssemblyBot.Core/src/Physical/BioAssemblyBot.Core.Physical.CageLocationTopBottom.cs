/*
 * Top or bottom position in the cage; Unknown is the default.
 */
namespace BioAssemblyBot.Core.Physical
{
    public enum CageLocationTopBottom
    {
        Unknown,
        OutsideOfCage,
        Top,
        Bottom,
    }
}
