namespace BioAssemblyBot.Core.Physical
{
    /// <summary>
    /// Mechanism used to change tools on the robot arm.
    /// </summary>
    public enum ToolChangeSystem
    {
        /// <summary>
        /// Zero value, so Manual is the default.
        /// </summary>
        Manual,

        QuickConnector
    }
}
