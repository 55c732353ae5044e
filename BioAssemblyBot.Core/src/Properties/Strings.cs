/*
 * Fixed texts returned by static properties for test and calibration orchestrations, the ring
 * light measurement steps, moving away from the tool sensor, the quick connector and the GPIO
 * service. Only the no-tool-to-measure text carries a placeholder; every other text is used
 * exactly as written.
 */
namespace BioAssemblyBot.Core.Properties
{
    /// <summary>
    /// The named texts the orchestrations and the GPIO service use, one plain text per key used.
    /// </summary>
    internal static class Strings
    {
        // Test orchestrations
        internal static string TestFactory_CreateSimpleChain_Number_Created_Invalid => "A chain needs at least two orchestrations.";

        // Calibration orchestrations
        internal static string Orchestration__Level_Center_Calibration_Plate => "Level Center Calibration Plate";
        /// <summary>
        /// Display names of calibration orchestrations, plain texts with no placeholders.
        /// </summary>
        internal static string Orchestration__Level_Left_Calibration_Slide => "Level Left Calibration Slide";
        internal static string Orchestration__Level_Right_Calibration_Slide => "Level Right Calibration Slide";
        internal static string Orchestration_LightHeadCalibration => "Light Head Calibration";
        internal static string Orchestraion_RingLightCalibration => "Ring Light Calibration";
        internal static string Orchestration__Create_Ring_Light_Calibration_Orchestration => "Create Ring Light Calibration Orchestration";
        /// <summary>
        /// {0} is the storage bay: 3 gives "There is no tool to measure in storage bay 3."
        /// </summary>
        internal static string OrchestrationFactory_There_Is_No_Tool_to_measure => "There is no tool to measure in storage bay {0}.";
        /// <summary>
        /// Step labels of the ring light measurement, each starting with the same "Ring Light
        /// Measurement:" text.
        /// </summary>
        internal static string RingLightMeasurement_SafeMoveToBegin => "Ring Light Measurement: Safe Move To Begin";
        internal static string RingLightMeasurement_MoveToSensor => "Ring Light Measurement: Move To Sensor";
        internal static string RingLightMeasurement_RecordData => "Ring Light Measurement: Record Data";
        internal static string RingLightMeasurement_SafeMoveEnd => "Ring Light Measurement: Safe Move End";
        internal static string RingLightMeasurement_SafeMoveRollback => "Ring Light Measurement: Safe Move Rollback";

        // Tool sensor
        internal static string MoveAwayFromToolSensorOrchestration_Status => "Moving away from the tool sensor";
        internal static string MoveAwayFromToolSensorOrchestration_StartingPosition => "Moving away from the tool sensor from the starting position";
        internal static string MoveAwayFromToolSensorOrchestration_FailedToMoveUp => "Failed to move up away from the tool sensor.";
        internal static string MoveAwayFromToolSensorOrchestration_FailedToMoveToXyz => "Failed to move to the XYZ position away from the tool sensor.";
        internal static string MoveAwayFromToolSensorOrchestration_Failed => "Failed to move away from the tool sensor.";
        /// <summary>
        /// Unlike the failure texts above, this covers only the move to safety that follows.
        /// </summary>
        internal static string MoveAwayFromToolSensorOrchestration_Warning => "Failed to move to safety after moving away from the tool sensor.";
        /// <summary>
        /// Ends with a colon and no space, so text appended after it runs on directly.
        /// </summary>
        internal static string MoveAwayFromToolSensorOrchestration_Error => "Error while moving away from the tool sensor:";

        // Quick connector
        internal static string QuickConnectHelper_Key => "The calibration has no digital output";

        // GPIO service
        internal static string GpioOperationFailed => "GPIO operation failed";
        internal static string GpioReadfailed => "GPIO read failed";
        /// <summary>
        /// Starts lower-case and has no period, unlike the two GPIO texts before it.
        /// </summary>
        internal static string GpioPoppedWarning => "no reply was received";
    }
}
