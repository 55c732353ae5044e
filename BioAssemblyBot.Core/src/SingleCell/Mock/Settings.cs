using System.IO;
using BioAssemblyBot.Core;

namespace BioAssemblyBot.Properties
{
    /// <summary>
    /// Application settings the simulated single-cell tool reads.
    /// </summary>
    internal sealed class Settings
    {
        public static Settings Default { get; } = new Settings();

        /// <summary>
        /// Folder of the simulated tool's cell and stage camera images.
        /// </summary>
        public string SingleCellMockCellImagesFilePath { get; set; } = Path.Combine(Paths.SingleCellDiagnosticData, "MockImages");
    }
}
