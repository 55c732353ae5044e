/*
 * Three reason values, DistanceDispensed, LayerCompleted and DispensingCycleCompleted, numbered 0
 * to 2.
 */
namespace BioAssemblyBot.Core.Print.CleanDispensingTip
{
    #region Using Directives
    #endregion

    public enum CleanTipReason
    {
        DistanceDispensed,
        LayerCompleted,
        DispensingCycleCompleted
    }
}
