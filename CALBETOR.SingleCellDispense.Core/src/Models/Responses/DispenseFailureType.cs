using System;
using System.ComponentModel;

namespace CALBETOR.SingleCellDispense.Core.Models.Responses
{
    /// <summary>
    /// Zero means no cause was set. The numeric values can reach logs or callers, so new values
    /// should be appended and existing ones never renumbered.
    /// </summary>
    public enum DispenseFailureType
    {
        /// <summary>
        /// The default when no cause was set.
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// The Description text is meant to be read when the failure is reported.
        /// </summary>
        [Description("Single Cell tool hardware is not ready for dispense")]
        SingleCellHardwareNotReady = 1,

        /// <summary>
        /// Covers call failures. Timeouts have their own value, SingleCellServiceEndpointTimedOut.
        /// </summary>
        [Description("Single Cell tool call failed, likely during a dispense.  Endpoint possibly down")]
        SingleCellServiceEndpointFailed = 2,

        /// <summary>
        /// The count differs from the number requested.
        /// </summary>
        [Description("Single Cell tool dispensed the wrong number of organoids/cells")]
        WrongNumberOfCellsDispensed = 3,

        /// <summary>
        /// The count may be right, but the impedance values were out of the accepted range.
        /// </summary>
        [Description("Single Cell tool dispensed objects outside of the desired impedance range")]
        ImpedanceValuesOutOfRange = 4,

        /// <summary>
        /// A physical blockage, not a service failure.
        /// </summary>
        [Description("Single cell tool has a clogged tip")]
        TipClogged = 5,

        /// <summary>
        /// A parameter error that the caller can fix.
        /// </summary>
        [Description("Single cell tool workflow has invalid number of objects specified for workflow")]
        InvalidUserParameters_NumberOfEventsRequested = 6,

        /// <summary>
        /// Dispense parameters were required but missing.
        /// </summary>
        [Description("Single cell tool workflow did not specify dispense parameters for objects, but needs to for proper workflow")]
        DispenseParametersNotSet = 7,

        /// <summary>
        /// Set by a user policy. The dispense itself may have succeeded.
        /// </summary>
        [Description("Per user settings, the first success into a well plate is considered a failure, and automatically discarded in waste.")]
        AutomaticallyFailFirstSuccess = 8,

        /// <summary>
        /// Kept separate from SingleCellServiceEndpointFailed so that timeouts can be handled apart
        /// from call failures.
        /// </summary>
        [Description("Single Cell tool call timed out, likely during a dispense.")]
        SingleCellServiceEndpointTimedOut = 9,

        /// <summary>
        /// The dispense was cancelled before it finished.
        /// </summary>
        [Description("Single Cell tool dispense was cancelled")]
        Cancelled = 10,

        /// <summary>
        /// The tool reported a fault and cannot dispense until it is cleared.
        /// </summary>
        [Description("Single Cell tool is in a faulted state")]
        FaultedState = 11,

        /// <summary>
        /// The tilted nozzle was not found where it was expected.
        /// </summary>
        [Description("Single Cell tool tilted nozzle was not detected")]
        TiltedNozzleNotDetected = 12,

        /// <summary>
        /// Another process holds the nozzle.
        /// </summary>
        [Description("Single Cell tool nozzle is in use by another process")]
        NozzleInUseByAnotherProcess = 13,

        /// <summary>
        /// The impedance of the events was below the accepted range.
        /// </summary>
        [Description("Single Cell tool impedance response was too low")]
        LowImpedanceResponse = 14,

        /// <summary>
        /// The impedance of the events was above the accepted range.
        /// </summary>
        [Description("Single Cell tool impedance response was too high")]
        HighImpedanceResponse = 15,

        /// <summary>
        /// The tool's pressure stayed too low to dispense.
        /// </summary>
        [Description("Single Cell tool pressure response was too low")]
        LowPressureResponse = 16,
    }
}
