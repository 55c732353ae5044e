/*
 * Minimal gantry contract that exposes only a read-only name.
 */
namespace BioAssemblyBot.Core.GantryController
{
    public interface IGantry
    {
        string Name { get; }
    }
}
