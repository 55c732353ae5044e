/*
 * Reports a timed dispense against a well plate. The plate identifier goes to the inherited
 * LocationIdentifier. The Guid, success flag, dispense location, UTC timestamp and duration are
 * stored in settable properties with no checks.
 */
using System;
using System.Runtime.Serialization;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Orchestration.SingleCell.EventArgs.Base;
using BioAssemblyBot.Core.SingleCell;

namespace BioAssemblyBot.Core.Orchestration.SingleCell.EventArgs
{
    [DataContract]
    public sealed class DispenseTimedToolStatusEventArgs : LocationIdentifierBaseArgs
    {
        public DispenseTimedToolStatusEventArgs(OrchestratalStatus baseState,
                                                string wellPlateIdentifier,
                                                Guid guid,
                                                bool isSuccess,
                                                AspirateOrDispenseLocation dispenseLocation,
                                                DateTime timestampUtc,
                                                TimeSpan dispenseTimeSpan)
        : base(baseState, wellPlateIdentifier)
        {
            Guid = guid;
            DispenseLocation = dispenseLocation;
            IsSuccess = isSuccess;
            TimestampUtc = timestampUtc;
            TimeSpan = dispenseTimeSpan;
        }

        [DataMember]
        public Guid Guid { get; set; }

        #region Fields

        /// <summary>
        /// Neither IsSuccess nor TimestampUtc below carries a DataMember mark, so data-contract
        /// serialization drops both and keeps Guid, DispenseLocation, TimeSpan and the inherited
        /// members.
        /// </summary>
        public bool IsSuccess { get; set; }

        #endregion

        [DataMember]
        public AspirateOrDispenseLocation DispenseLocation { get; set; }

        public DateTime TimestampUtc { get; set; }

        [DataMember]
        public TimeSpan TimeSpan { get; set; }
    }    
}
