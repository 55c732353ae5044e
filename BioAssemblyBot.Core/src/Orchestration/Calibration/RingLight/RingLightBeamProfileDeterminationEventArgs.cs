/*
 * Carries the outcome of a ring-light beam profile determination as a success flag and a message.
 * Both are marked as data members, so a data contract serializer can carry them.
 */
using System;
using System.Runtime.Serialization;

namespace BioAssemblyBot.Core.Orchestration.Calibration.RingLight
{
    [DataContract]
    public sealed class RingLightBeamProfileDeterminationEventArgs : EventArgs
    {
        public RingLightBeamProfileDeterminationEventArgs(bool success, string message)
        {
            Success = success;
            Message = message;
        }

        [DataMember]
        public string Message { get; internal set; }

        [DataMember]
        public bool Success { get; internal set; }
    }
}
