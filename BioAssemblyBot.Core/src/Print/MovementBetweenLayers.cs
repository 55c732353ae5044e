/*
 * Options for movement between layers; Unknown is zero, so an unset field reads as Unknown.
 */
namespace BioAssemblyBot.Core.Print
{
    #region Using Directives
    #endregion

    public enum MovementBetweenLayers
    {
        Unknown = 0,
        MaterialLineHeight,
        PrinterDefault,
        AboveContainer,
        Fresh
    }
}
