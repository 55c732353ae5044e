/*
 * Severity levels for log items, numbered upward from Info at 0 to Error at 2.
 */
namespace BioAssemblyBot.Core.TriangleNet.Log
{
    public enum LogLevel
    {
        Info = 0,
        Warning = 1,
        Error = 2
    }
}
