/*
 * Pairs a tip measurement with the Guid of its material, and collects such pairs in a list. Both
 * are marked for data-contract serialization. A new CachedTipMeasurements starts with an empty
 * list rather than null.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BioAssemblyBot.Core.Action.Parameters
{
    [DataContract]
    public sealed class CachedTipMeasurementResult
    {
        [DataMember]
        public Guid MaterialId { get; set; }
        [DataMember]
        public TipMeasurementResult Measurement { get; set; }

        public CachedTipMeasurementResult()
        {
        }
    }

    [DataContract]
    public sealed class CachedTipMeasurements
    {
        [DataMember]
        public List<CachedTipMeasurementResult> Measurements { get; set; } =
            new List<CachedTipMeasurementResult>();

    }

}
