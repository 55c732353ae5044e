using System;
using System.Runtime.Serialization;

namespace BioAssemblyBot.Core.Temperature
{
    public delegate void SetDouble(double value);

    /// <summary>
    /// Member names are the serialized values, so renaming a member breaks stored or remote data.
    /// </summary>
    [Serializable]
    [DataContract]
    public enum TemperatureOperationMode
    {
        [EnumMember]
        Unknown,
        [EnumMember]
        Cooling,
        [EnumMember]
        Heating,
        /// <summary>
        /// The controller is switched off (neither heating nor cooling).
        /// </summary>
        [EnumMember]
        Off,
        /// <summary>
        /// The hardware is not temperature controlled at all; nothing may be started in this mode.
        /// </summary>
        [EnumMember]
        Disengaged,
        /// <summary>
        /// Every temperature controller is switched off before a print starts.
        /// </summary>
        [EnumMember]
        OffBeforeStart
    }


    /// <summary>
    /// This enum is not serialized. Unknown is zero, so a default value reads as Unknown.
    /// </summary>
    public enum TemperatureStageOutputType
    {
        Unknown,

        // Three Transition Temperature Managed Heat Cool Assembly Stage
        // Single Power Thermal Stage
        Modal,

        // Each power signal is handled by a different temperature controller
        // Dual Power Burn In Stage
        MultiplePowerSignals
    }

    public enum TemperatureMediaContainerOutputType
    {
        Unknown,

        SinglePowerSignal
    }

    /// <summary>
    /// Unknown is zero, so an unset result is never read as Success.
    /// </summary>
    public enum TemperatureStartResult
    {
        Unknown,
        Success,
        FailureTemperatureTooLow,
        FailureTemperatureTooHigh,
        FailureUnsupportedOperationalMode,
        FailureUnknownOperationalMode,
        FailureUnknownPIDMode,
        FailureUnknownTemperatureHardware,
        FailureIsInUse,
        FailureUnknownToolHardware,
    }
}
