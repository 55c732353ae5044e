namespace BioAssemblyBot.Core.Orchestration.SingleCell.EventArgs
{
    /// <summary>
    /// Raised before the last call for the next tip, when a well is marked bad on the tool's
    /// recommendation.
    /// </summary>
    public sealed class BeforeCallOfNextTipAsyncEventArgs : System.EventArgs
    {
    }
}
