/*
 * A read-only log entry with a timestamp, a severity level, a message and extra info text.
 */
using System;

namespace BioAssemblyBot.Core.TriangleNet.Log
{
    public interface ILogItem
    {
        DateTime Time { get; }

        LogLevel Level { get; }

        string Message { get; }

        string Info { get; }
    }
}
