/*
 * Named arm positions for a light head, with Unknown as the zero default.
 */
namespace BioAssemblyBot.Core.LightController
{
    public enum LightHeadArmPositionEnum
    {
        Unknown = 0,
        FocusedOnPoint25InchNozzle = 1,
        CalibrationFocusedDownward = 2,
        PrintALayerCureALayer = 3
    }
}
