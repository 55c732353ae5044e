/*
 * Enumerates entity kinds, tube or solid, with Unknown as the zero default.
 */
namespace BioAssemblyBot.Printing
{
    public enum PrintEntityType
    {
        Unknown,
        Tube,
        Solid
    }
}
