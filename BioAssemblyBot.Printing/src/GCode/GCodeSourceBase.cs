namespace BioAssemblyBot.Printing.GCode {
    /// <summary>
    /// Base of every G-code source; the generators use none of its members.
    /// </summary>
    public abstract class GCodeSourceBase {
    }
}
