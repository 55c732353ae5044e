/*
 * Left or right position in the cage; Unknown is the default.
 */
namespace BioAssemblyBot.Core.Physical
{
    public enum CageLocationLeftRight
    {
        Unknown,
        OutsideOfCage,
        Left,
        Right,
    }
}
