/*
 * Calibration outcomes for the LX500 light controller, each with operator text in a Description
 * attribute; implicit numbering makes Success 0, and LS100Error stands for sensor faults without
 * the detail of LS100CalibrationErrorEnum.
 */
using System.ComponentModel;

namespace BioAssemblyBot.Core.LightController.OmniCure_LX500
{
    public enum LX500CalibrationErrorEnum
    {
        [Description("Light head calibration successful.")]
        Success,
        [Description("Error in light controller: general light sensor error.")]
        LS100Error,
        [Description("Error in light controller: light head removed during calibration.  Please re-attempt calibration or contact Technical Support.")]
        LEDRemovedDuringCalibration,
        [Description("Error in light controller: bad data found during calibration.  Please re-attempt calibration.")]
        BadDataDuringCalibration,
    }
}
