/*
 * States of following a single-cell path; Unknown is the default.
 */
namespace BioAssemblyBot.Core.Orchestration.SingleCell
{
    public enum FollowSingleCellPathState
    {
        Unknown,
        WellDispense,
        EmptyAllWells
    }
}
