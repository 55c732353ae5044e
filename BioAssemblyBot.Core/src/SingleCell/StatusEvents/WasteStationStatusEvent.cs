/*
 * Records that a dispense, identified by its Guid, was at a waste location, together with the well
 * plate identifier and the well column and row. These values are read-only after construction
 * except LocationIdentifier.
 */
using System;
using System.Runtime.Serialization;

namespace BioAssemblyBot.Core.SingleCell.StatusEvents
{
	public sealed class WasteStationStatusEvent
	{
		public string LocationIdentifier;
		private readonly DateTime _dateTime;
		private readonly string _wellPlateIdentifier;
		private readonly int _wellColumn;
		private readonly int _wellRow;
		
		public WasteStationStatusEvent(string locationIdentifier, string wellPlateIdentifier, int wellColumn, int wellRow, Guid dispenseGuid)
		{
			LocationIdentifier = locationIdentifier;
			// The time is read from the clock when the object is built, so a caller cannot supply
			// an earlier event time.
			_dateTime = DateTime.UtcNow;
			_wellColumn = wellColumn;
			_wellRow = wellRow;
			DispenseGuid = dispenseGuid;
			_wellPlateIdentifier = wellPlateIdentifier;
		}

		public DateTime TimeStampUtc => _dateTime;

		public string WellPlateIdentifier => _wellPlateIdentifier;

		public int WellColumn => _wellColumn;

		public int WellRow => _wellRow;

		[DataMember]
		public Guid DispenseGuid { get; private set; }
	}
}
