/*
 * Holds the results of talking to a motion axis in two plain data types: an immutable response
 * made once in the constructor and read through properties, and a mutable status record whose
 * fields are set one by one after it is created. Neither type does any parsing or validation
 * itself; they only carry values between the methods that do.
 */
using System.ServiceProcess;

namespace BioAssemblyBot.Core.Physical.Dispenser
{
    /// <summary>
    /// Data class for AllMotion response parsing
    /// </summary>
    public sealed class AllMotionResponse
    {
        private readonly bool _isReady;
        private readonly int _status;
        private readonly AllMotionError _error;
        private readonly string _data;

        public AllMotionResponse(bool isReady, int status, AllMotionError error, string data)
        {
            _isReady = isReady;
            _status = status;
            _error = error;
            // A null data string is stored as empty, so Data is never null and callers can test
            // its text without a null check.
            _data = data ?? string.Empty;
        }

        public bool IsReady => _isReady;
        public int Status => _status;
        public AllMotionError Error => _error;
        public string Data => _data;

        public override string ToString()
        {
            // Status is left out of the text. Whitespace-only data such as "  " prints as
            // "Data=(empty)".
            return $"Ready={IsReady}, Error={Error}, Data={(string.IsNullOrWhiteSpace(Data) ? "(empty)" : Data)}";
        }
    }

    /// <summary>
    /// Data class for axis status consolidation
    /// </summary>
    public sealed class AllMotionStatus
    {
        public int CommandedPosition { get; set; }
        public int MaxSpeed { get; set; }
        public int DigitalInputs { get; set; }
        public int AnalogInput1 { get; set; }
        public int AnalogInput2 { get; set; }
        public int AnalogInputLowerLimit { get; set; }
        public int AnalogInputUpperLimit { get; set; }
        public int AnalogThreshold1 { get; set; }
        public int AnalogThreshold2 { get; set; }
        public int AnalogThresholdLowerLimit { get; set; }
        public int AnalogThresholdUpperLimit { get; set; }
        public int VelocityModeSpeed { get; set; }
        public int MicrostepsPerStep { get; set; }
        public int EncoderPosition { get; set; }
        /// <summary>
        /// Defaults to empty rather than null.
        /// </summary>
        public string FirmwareInfo { get; set; } = string.Empty;
        public int State { get; set; }
        public AllMotionError ErrorCode { get; set; }
        /// <summary>
        /// Both service-error fields start false/empty until a caller sets them.
        /// </summary>
        public bool IsServiceError { get; set; } = false;
        public string ServiceErrorMessage { get; set; } = string.Empty;
    }
}
