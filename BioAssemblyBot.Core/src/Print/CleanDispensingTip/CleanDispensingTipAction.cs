/*
 * Names two actions, Move and Dispense, with default values 0 and 1.
 */
namespace BioAssemblyBot.Core.Print.CleanDispensingTip
{
    #region Using Directives
    #endregion

    public enum CleanDispensingTipAction
    {
        Move,
        Dispense
    }
}
