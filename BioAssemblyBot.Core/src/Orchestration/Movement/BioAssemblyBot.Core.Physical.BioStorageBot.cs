/*
 * Where a move heads relative to the BioStorageBot area; Unknown is the default.
 */
namespace BioAssemblyBot.Core.Orchestration.Movement
{
    public enum BioStorageBotDestination
    {
        Unknown,
        LeaveBioStorageBotArea,
        EnterBioStorageBotArea
    }
}
