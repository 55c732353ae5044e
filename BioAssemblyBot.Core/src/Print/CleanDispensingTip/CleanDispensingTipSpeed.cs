/*
 * Three speed levels, Low, Default and High, numbered 0 to 2.
 */
namespace BioAssemblyBot.Core.Print.CleanDispensingTip
{
    #region Using Directives
    #endregion

    public enum CleanDispensingTipSpeed
    {
        Low,
        Default,
        High
    }
}
