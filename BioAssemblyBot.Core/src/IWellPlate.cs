/*
 * Well plate geometry: well counts along X and Y, height and ridge Z offset.
 */
namespace BioAssemblyBot.Core
{
    public interface IWellPlate
    {
        int NumWellsX { get; set; }
        int NumWellsY { get; set; }
        float HeightZ { get; set; }
        float RidgeOffsetZ { get; set; }
    }
}
