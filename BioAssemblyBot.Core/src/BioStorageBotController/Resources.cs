namespace CALBETOR.Core.Properties
{
    /// <summary>
    /// Named texts the BioStorageBot controller reads (plain texts; no resource file came with the code).
    /// </summary>
    internal static class Resources
    {
        /// <summary>Name of the single BioStorageBot the controller knows.</summary>
        internal static string BioStorageBot => "BioStorageBot";
    }
}
