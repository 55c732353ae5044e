/*
 * Marks a microplate station as input or output, Unknown default.
 */
namespace BioAssemblyBot.Core.Containers
{
    public enum MicroplateStationType
    {
        Unknown,
        Input,
        Output
    }
}
