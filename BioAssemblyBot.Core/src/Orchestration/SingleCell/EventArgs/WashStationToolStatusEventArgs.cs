/*
 * Reports one wash-station run of the tool: Guid, station identifier, UTC timestamp and duration,
 * plus a success flag, the wash sequence type and the number of full wash sequences. Unlike the
 * well-based wash event, it derives straight from OrchestrationEventArgs, so it carries no
 * location, column or row.
 */
using System;
using System.Runtime.Serialization;
using Calbetor.Data.SingleCell.ToolPath;
using BioAssemblyBot.Core.Orchestration.Components;

namespace BioAssemblyBot.Core.Orchestration.SingleCell.EventArgs
{
    [DataContract]
    public sealed class WashStationToolStatusEventArgs : OrchestrationEventArgs
    {
        public WashStationToolStatusEventArgs(OrchestratalStatus baseState,
                                                Guid guid,
                                                string washStationIdentifier,
                                                SingleCellToolWashSequenceType toolWashSequenceType,
                                                int numFullWashSequences,
                                                DateTime washTimestampUtc,
                                                TimeSpan timespan,
                                                bool washStationSuccess)
        : base(baseState)
        {
            Guid = guid;
            WashStationIdentifier = washStationIdentifier;
            WashTimestampUtc = washTimestampUtc;
            TimeSpan = timespan;
            WashStationSuccess = washStationSuccess;
            ToolWashSequenceType = toolWashSequenceType;
            NumFullWashSequences = numFullWashSequences;
        }

        [DataMember]
        public Guid Guid { get; set; }

        [DataMember]
        public string WashStationIdentifier { get; set; }

        [DataMember]
        public DateTime WashTimestampUtc { get; set; }

        [DataMember]
        public TimeSpan TimeSpan { get; set; }

        #region Fields

        /// <summary>
        /// WashStationSuccess, ToolWashSequenceType and NumFullWashSequences lack DataMember marks,
        /// so data-contract serialization keeps only the four members above; all seven properties
        /// stay publicly settable after construction.
        /// </summary>
        public bool WashStationSuccess { get; set; }
        public SingleCellToolWashSequenceType ToolWashSequenceType { get; set; }
        public int NumFullWashSequences { get; set; }

        #endregion
    }    
}
