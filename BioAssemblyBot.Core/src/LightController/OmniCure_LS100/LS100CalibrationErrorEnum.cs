/*
 * Calibration outcomes for the LS100 light sensor, each carrying operator-facing text in a
 * System.ComponentModel Description attribute, so the message can be read from the value at run
 * time. Numbering is implicit, so Success is 0 and NonVolatileMemoryError is 8; inserting or
 * reordering members renumbers everything after them, which matters wherever the numeric value is
 * stored or sent.
 */
using System.ComponentModel;

namespace BioAssemblyBot.Core.LightController.OmniCure_LS100
{
    public enum LS100CalibrationErrorEnum
    {
        /// <summary>
        /// Success is the only member whose text is not an error, and as the zero value it is also
        /// what a default-initialized field holds.
        /// </summary>
        [Description("Light sensor calibration successful.")]
        Success,
        [Description("Error in light sensor: light sensor not found.  Please check that the light sensor is correctly plugged in and re-attempt calibration, or contact Technical Support.")]
        NotPresent,
        [Description("Error in light sensor: communications were lost during calibration.  Please check that the light sensor is correctly plugged in and re-attempt calibration, or contact Technical Support.")]
        CommunicationsLost,
        [Description("Error in light sensor: the light sensor's calibration date has expired.  Please contact Technical Support for a replacement.")]
        CalibrationDueDateExpired,
        [Description("Error in light sensor: too much light detected during calibration.  Please turn off nearby lights and re-attempt calibration, or contact Technical Support.")]
        Saturated,
        [Description("Error in light sensor: no light detected during calibration.  Please re-attempt calibration or contact Technical Support.")]
        NoSignal,
        [Description("Error in light sensor: no area data found.  Please re-attempt calibration or contact Technical Support.")]
        NoAreaData,
        [Description("Error in light sensor: unable to adjust sensitivity.  The sensor may be disconnected.  Please contact Technical Support.")]
        UnableToAdjustSensitivity,
        [Description("Error in light sensor: non volatile memory may be damaged.  Please contact Technical Support.")]
        NonVolatileMemoryError,
    }
}
