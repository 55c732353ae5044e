namespace BioAssemblyBot.Core.Orchestration
{
    /// <summary>
    /// Robot tool numbers the factory selects by name; Default is tool 0, the flange with no tool
    /// offset.
    /// </summary>
    internal enum ToolTypes
    {
        Default = 0
    }
}
