/*
 * Enumerates relative or absolute coordinates, with Unknown as the zero default.
 */
namespace BioAssemblyBot.Printing.GCode
{
    public enum CoordinateMode
    {
        Unknown,
        Relative,
        Absolute
    }
}
