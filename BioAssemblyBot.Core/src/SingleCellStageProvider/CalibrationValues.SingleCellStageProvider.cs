/*
 * Extends CalibrationValues with what the single-cell stage code reads: the scheme prefix that
 * SingleCellProvider joins to the service address to build its HTTP base address, two shortcuts
 * into the SingleCellStageProvider section, and composite-format message templates. The shortcuts
 * store nothing of their own.
 */
using System.Xml.Serialization;

namespace BioAssemblyBot.Core.Calibration
{
    /// <summary>
    /// The service prefix, the camera and detection sections and the messages the single-cell
    /// stage provider reads through CalibrationValues.
    /// </summary>
    public partial class CalibrationValues
    {
        /// <summary>
        /// Put in front of each single-cell stage service address, which holds host, port and
        /// trailing slash (e.g. "127.0.0.1:5050/").
        /// </summary>
        public const string IPv6Prefix = "http://";

        /// <summary>
        /// XmlIgnore keeps XmlSerializer from writing or reading this shortcut, so the camera
        /// settings are serialized only inside the SingleCellStageProvider section; it yields null
        /// when that section is null.
        /// </summary>
        [XmlIgnore]
        public global::BioAssemblyBot.Core.Calibration.SingleCellStageProvider.Camera Camera => SingleCellStageProvider?.Camera;

        /// <summary>
        /// As with Camera, XmlSerializer skips this shortcut, and it is null when the section is
        /// null.
        /// </summary>
        [XmlIgnore]
        public global::BioAssemblyBot.Core.Calibration.SingleCellStageProvider.Detection Detection => SingleCellStageProvider?.Detection;

        /// <summary>
        /// By the wording, {0} is the time allowed, {1} the attempt number and {2} the attempt
        /// limit; TipFocusCheckWarning keeps the same order.
        /// </summary>
        public const string ReachableServiceWarning = "The single cell stage service did not answer within {0}, attempt {1} of {2}.";
        /// <summary>
        /// The leading space keeps a gap when this is appended to another message; {0} is the
        /// score.
        /// </summary>
        public const string ReachableServiceAdvice = " The service returned the invalid score {0}; check that it is running and reachable.";
        /// <summary>
        /// {3} takes the error text after the three timing values.
        /// </summary>
        public const string SnapshotTimeoutError = "The single cell stage snapshot failed within {0}, attempt {1} of {2}: {3}";
        public const string SnapTimeoutError = " Error: {0}";
        /// <summary>
        /// The cancellation messages have no placeholders and need no formatting.
        /// </summary>
        public const string CaputreSnapshotTimeoutError = "Capturing the single cell stage snapshot was cancelled.";
        public const string CaputreFocusScoreTimeoutError = "Capturing the single cell stage focus Y score was cancelled.";
        public const string CaputreFocusXZScoreTimeoutError = "Capturing the single cell stage focus XZ score was cancelled.";
        public const string CaptureSnapshotFailed = "Unable to capture a single cell stage snapshot after {0} attempts.";
        public const string CaptureFocusScoreFailed = "Unable to capture the focus Y score after {0} attempts.";
        public const string CapturefocusXZFailed = "Unable to capture the focus XZ score.";
        public const string HardwareCheckAdvice = " {0} attempts failed.";
        public const string HardwareFailAdvice = " Check that the single cell stage camera and its services are powered and connected.";
        /// <summary>
        /// The trailing space separates this from any text appended after it.
        /// </summary>
        public const string HardwareCommunicationWarning = "Communication with the single cell stage hardware failed. ";
        /// <summary>
        /// {0} names the failing operation; {1} to {3} are joined with single spaces.
        /// </summary>
        public const string HardwareError = "{0} failed: {1} {2} {3}";
        public const string FocusCheckFailed = "The focus check failed.";
        public const string FocusCheckSuccess = "The focus Y score is {0}.";
        public const string TipFocusCheckWarning = "The tip focus check did not succeed within {0}, attempt {1} of {2}.";
        public const string CalculatedXZOffset = "Calculated XZ offset: X = {0}, Z = {1}, confidence = {2}.";
        public const string LightTowerSensorTimeoutError = "Reading the light tower was cancelled.";
        public const string ToggleLightTowerError = "Toggling the light tower was cancelled.";
        public const string SetLightTowerError = "Setting the light tower colour was cancelled.";
        public const string GetLightTowerStatusError = "Unable to read the light tower status.";
        public const string LightTowerPowerError = "Unable to switch the light tower power.";
        public const string TurningLightTowerOn = "Turning the light tower on.";
        public const string TurningLightTowerOff = "Turning the light tower off.";
        public const string LightTowerOnCompleted = "The light tower is on.";
        public const string LightTowerOffCompleted = "The light tower is off.";
    }
}
