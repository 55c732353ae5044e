using Newtonsoft.Json.Linq;
using BioAssemblyBot.Core.Microcontroller;
using System.IO.Ports;

namespace BioAssemblyBot.Core.IncubatorController
{
    /// <summary>
    /// Identifies an incubator by a friendly name and a CALBETOR identifier.
    /// </summary>
    public interface IIncubator
    {
        string FriendlyName { get; set; }

        string CALBETORIdentifier { get; set; }

    }
}
