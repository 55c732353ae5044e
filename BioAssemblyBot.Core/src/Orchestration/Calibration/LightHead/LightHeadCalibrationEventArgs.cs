/*
 * Carries the result of a light head calibration to update listeners: a success flag, a message,
 * calibration hours, the irradiance range for head 1 and whether the calibration system has
 * expired. The properties are data members, so DataContractSerializer can serialize the object,
 * and only this assembly can change them after construction.
 */
using System;
using System.Runtime.Serialization;

namespace BioAssemblyBot.Core.Orchestration.Calibration.LightHead
{
    [DataContract]
    public sealed class LightHeadCalibrationEventArgs : EventArgs
    {
        public LightHeadCalibrationEventArgs(bool success, string message, int hoursRemaining, float? minimumIrradianceHead1, float? maximumIrradianceHead1, bool? calibrationSystemExpiration)
        {
            this.Success = success;
            this.Message = message;
            this.HoursRemaining = hoursRemaining;
            this.MinimumIrradianceHead1 = minimumIrradianceHead1;
            this.MaximumIrradianceHead1 = maximumIrradianceHead1;
            this.CalibrationSystemExpiration = calibrationSystemExpiration;
        }
        [DataMember]
        public string Message { get; internal set; }
        [DataMember]
        public bool Success { get; internal set; }
        [DataMember]
        public float? MinimumIrradianceHead1 { get; internal set; }
        [DataMember]
        public float? MaximumIrradianceHead1 { get; internal set; }
        [DataMember]
        public bool? CalibrationSystemExpiration { get; internal set; }
        /// <summary>
        /// Nullable, but the constructor always assigns a value; e.g. the no-tool update passes 0.
        /// </summary>
        [DataMember]
        public int? HoursRemaining { get; internal set; }
    }
}
