namespace BioAssemblyBot.Core
{
    /// <summary>
    /// Indicates the type of entry point in the BioAssemblyBot. The robot supports multiple types of end effectors
    /// interacting with the BioAssemblyBot's enclosure. The end effector can remain its full height (standard)
    /// or a tool rack can extract the tool to a 'cage' position.
    /// </summary>
    public enum EntryPointType
    {
        /// <summary>
        /// Unknown is first so that a default value of 0 reads as Unknown.
        /// </summary>
        Unknown,
        Cage,
    }
}
