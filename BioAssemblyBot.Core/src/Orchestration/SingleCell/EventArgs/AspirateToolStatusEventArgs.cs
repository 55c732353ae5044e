/*
 * Carries the outcome of one aspirate step to event handlers. It holds the orchestration status,
 * an identifying Guid, a success flag, the location, a UTC start time and a duration. It also
 * holds three URL and expiry pairs for impedance, pump pressure and log message metrics. The
 * constructor copies each argument straight into its property with no checks, so nulls and default
 * values pass through unchanged.
 */
using System;
using System.Runtime.Serialization;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.SingleCell;

namespace BioAssemblyBot.Core.Orchestration.SingleCell.EventArgs
{
    [DataContract]
    public sealed class AspirateToolStatusEventArgs : OrchestrationEventArgs
    {
        public AspirateToolStatusEventArgs(OrchestratalStatus baseState,
            Guid guid,
            bool aspirateSuccess,
            AspirateOrDispenseLocation aspirateLocation,
            DateTime aspirateTimestampUtc,
            TimeSpan aspirateTimeSpan,
            string impedanceMetricResponseUrl,
            DateTime impedanceMetricResponseExpirationDate,
            string pumpPressureMetricResponseUrl,
            DateTime pumpPressureMetricResponseExpirationDate,
            string logMessageMetricResponseUrl,
            DateTime logMessageMetricResponseExpirationDate)
            : base(baseState)
        {
            Guid = guid;
            AspirateSuccess = aspirateSuccess;
            AspirateLocation = aspirateLocation;
            AspirateTimestampUtc = aspirateTimestampUtc;
            TimeSpan = aspirateTimeSpan;
            ImpedanceMetricResponseUrl = impedanceMetricResponseUrl;
            ImpedanceMetricResponseExpirationDate = impedanceMetricResponseExpirationDate;
            PumpPressureMetricResponseUrl = pumpPressureMetricResponseUrl;
            PumpPressureMetricResponseExpirationDate = pumpPressureMetricResponseExpirationDate;
            LogMessageMetricResponseUrl = logMessageMetricResponseUrl;
            LogMessageMetricResponseExpirationDate = logMessageMetricResponseExpirationDate;
        }

        /// <summary>
        /// Only the four members marked DataMember are part of the data contract; the settable ones
        /// can be overwritten by any handler after construction.
        /// </summary>
        [DataMember]
        public Guid Guid { get; set; }

        [DataMember]
        public AspirateOrDispenseLocation AspirateLocation { get; set; }

        [DataMember]
        public DateTime AspirateTimestampUtc { get; set; }

        [DataMember]
        public TimeSpan TimeSpan { get; set; }

        #region Fields

        /// <summary>
        /// AspirateSuccess and the six metric properties below carry no DataMember mark, so they
        /// are left out when the object is serialized through its data contract.
        /// </summary>
        public bool AspirateSuccess { get; set; }

        /// <summary>
        /// These six have private setters, so outside code cannot change them after construction,
        /// unlike the settable members above.
        /// </summary>
        public string ImpedanceMetricResponseUrl { get; private set; }
        public DateTime ImpedanceMetricResponseExpirationDate { get; private set; }
        public string PumpPressureMetricResponseUrl { get; private set; }
        public DateTime PumpPressureMetricResponseExpirationDate { get; private set; }
        public string LogMessageMetricResponseUrl { get; private set; }
        public DateTime LogMessageMetricResponseExpirationDate { get; private set; }

        #endregion
    }    
}
