using System;

namespace BioAssemblyBot.Epson.Clients
{
    /// <summary>
    /// Identifies the version of the points service.
    /// </summary>
    [Flags]
    public enum PointsServiceVersion
    {
        /// <summary>
        /// Original version of the service
        /// </summary>
        Version1,
        /// <summary>
        /// Version 1.1 of the service
        /// </summary>
        Version1_1
    }
}
