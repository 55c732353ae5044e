/*
 * LX500 calibration states, implicitly numbered, so Unknown is the zero default.
 */
namespace BioAssemblyBot.Core.LightController.OmniCure_LX500
{
    public enum LX500CalibrationEnum
    {
        Unknown,
        CalibratedUnknown,
        NotCalibrated,
        CalibratedPower,
        CalibratedIrradiance,
    }
}
