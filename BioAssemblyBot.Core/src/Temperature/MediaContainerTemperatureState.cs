/*
 * Carries one media container's temperature snapshot as a data contract: an id, container type,
 * operation mode, allowed range, target, active flag and current reading, all settable
 * DataMembers.
 */
using System;
using System.Runtime.Serialization;

namespace BioAssemblyBot.Core.Temperature
{
	/// <summary>
	///     Simple NIRVANA UI data model to communicate temperature state back and forth over SignalR.
	/// </summary>
	[DataContract]
    public class MediaContainerTemperatureState
    {
        /// <summary>
        /// Left empty; each property keeps its type's default (Guid.Empty, zero, false) until
        /// assigned.
        /// </summary>
        public MediaContainerTemperatureState() { }

        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public Physical.MediaContainerType Type { get; set; }

        [DataMember]
        public TemperatureOperationMode Mode { get; set; }

        /// <summary>
        /// The bounds and target are plain floats; nothing here checks that minimum, target and
        /// maximum are in order.
        /// </summary>
        [DataMember]
        public float TemperatureMaximumAllowed { get; set; }

        [DataMember]
        public float TemperatureMinimumAllowed { get; set; }

        [DataMember]
        public float TargetTemperature { get; set; }

        [DataMember]
        public bool IsActive { get; set; }

        [DataMember]
        public float Temperature { get; set; }
    }
}
