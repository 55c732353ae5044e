/*
 * LX500 screens; Main is 0 and the rest count up by one.
 */
namespace BioAssemblyBot.Core.LightController.OmniCure_LX500
{
    public enum LX500ScreenEnum
    {
        Main = 0,
        Stepcure,
        Settings,
        LEDInformation,
        Calibration,
        SDCard,
    }
}
