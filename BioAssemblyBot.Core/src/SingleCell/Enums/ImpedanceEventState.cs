/*
 * Per-event verdict with Unknown at zero, then Good and Bad.
 */
namespace BioAssemblyBot.Core.SingleCell.Enums
{
    #region Using Directives
    #endregion
    public enum ImpedanceEventState
    {
        Unknown,
        Good,
        Bad
    }
}
