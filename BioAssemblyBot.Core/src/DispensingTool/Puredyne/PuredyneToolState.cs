/*
 * Puredyne tool connection states, from Unknown zero through Ready to Error.
 */
namespace BioAssemblyBot.Core.DispensingTool.Puredyne
{
    public enum PuredyneToolState
    {
        Unknown = 0,
        NotConnected = 1,
        ConnectedWaitingToInitialize = 2,
        Ready = 3,
        Error = 4
    }
}
