/*
 * Tool proxy connection sources; Unknown is zero, the default.
 */
namespace BioAssemblyBot.Core.Calibration
{
    public enum ToolProxySourceType
    {
        Unknown,
        Tcp,
        Serial,
    }
}
