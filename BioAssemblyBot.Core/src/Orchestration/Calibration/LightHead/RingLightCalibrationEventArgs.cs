/*
 * Carries the outcome of a ring light calibration to event listeners: a success flag, a message,
 * the hours left before recalibration is due, the minimum and maximum irradiance, and an
 * expiration flag. The DataContract and DataMember attributes let DataContractSerializer serialize
 * it. The setters are internal, so outside this assembly the values are fixed by the constructor.
 */
using System;
using System.Runtime.Serialization;

namespace BioAssemblyBot.Core.Orchestration.Calibration.LightHead;

[DataContract]
public sealed class RingLightCalibrationEventArgs : EventArgs
{
    /// <summary>
    /// hoursRemaining is a plain int, so HoursRemaining is never null when the object is built
    /// through this constructor.
    /// </summary>
    public RingLightCalibrationEventArgs(bool success, string message, int hoursRemaining, float? minimumIrradiance, float? maximumIrradiance, bool? calibrationSystemExpiration)
    {
        Success = success;
        Message = message;   
        HoursRemaining = hoursRemaining;
        MinimumIrradiance = minimumIrradiance;
        MaximumIrradiance = maximumIrradiance;
        CalibrationSystemExpiration = calibrationSystemExpiration;
    }

    [DataMember]
    public string Message { get; internal set; }
    [DataMember]
    public bool Success { get; internal set; }
    [DataMember]
    public float? MinimumIrradiance { get; internal set; }
    [DataMember]
    public float? MaximumIrradiance { get; internal set; }
    [DataMember]
    public bool? CalibrationSystemExpiration { get; internal set; }
    [DataMember]
    public int? HoursRemaining { get; internal set; }

}
