/*
 * Reports one tool wash tied to a Guid: the wash station, the wash sequence type, the number of
 * full wash sequences, a UTC timestamp, a duration and a success flag. Only Guid and
 * WashStationIdentifier are fixed at construction. The other properties have public setters and
 * can be changed later.
 */
using System;
using System.Runtime.Serialization;
using Calbetor.Data.SingleCell.ToolPath;

namespace BioAssemblyBot.Core.SingleCell.StatusEvents
{
	public class WashStationToolStatusEvent
	{
		public WashStationToolStatusEvent(Guid guid, string washStationIdentifier, SingleCellToolWashSequenceType toolWashSequenceType, int numFullWashSequences, 
			DateTime washTimestampUtc, TimeSpan timespan, bool washStationSuccess)
		{
			Guid = guid;
			WashStationIdentifier = washStationIdentifier;
			WashTimestampUtc = washTimestampUtc;
			TimeSpan = timespan;
			WashStationSuccess = washStationSuccess;
			ToolWashSequenceType = toolWashSequenceType;
			NumFullWashSequences = numFullWashSequences;
		}

		public Guid Guid { get; }
		public string WashStationIdentifier { get; }
		[DataMember] public DateTime WashTimestampUtc { get; set; }
		[DataMember] public TimeSpan TimeSpan { get; set; }
		public bool WashStationSuccess { get; set; }
		public SingleCellToolWashSequenceType ToolWashSequenceType { get; set; }
		public int NumFullWashSequences { get; set; }
	}
}
