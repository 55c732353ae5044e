using Newtonsoft.Json.Linq;

namespace BioAssemblyBot.Core.MicroscopeController
{
    /// <summary>
    /// Identifies a microscope by a friendly name and a CALBETOR identifier.
    /// </summary>
    public interface IMicroscope
    {
        string FriendlyName { get; set; }

        string CALBETORIdentifier { get; set; }
    }
}
