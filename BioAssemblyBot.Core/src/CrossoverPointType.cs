/*
 * Sides a crossover point can lie on; Unknown is the zero default.
 */
namespace BioAssemblyBot.Core
{
    public enum CrossoverPointType
    {
        Unknown,
        Left,
        Right,
        Top,
        Bottom,
        Front,
        Back,
    }
}
