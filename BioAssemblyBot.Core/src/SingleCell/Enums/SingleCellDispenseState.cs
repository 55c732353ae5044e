/*
 * Dispense states; Empty is zero, so an unset value reads as Empty.
 */
namespace BioAssemblyBot.Core.SingleCell.Enums
{
    #region Using Directives
    #endregion

    public enum SingleCellDispenseState
    {
        Empty,
        Good,
        Bad,
        StartingTrackedDispense,
        EndingTrackedDispense
    }
}
