/*
 * Records that a dispense, identified by its Guid, was at a wash location with a given well plate,
 * column and row. The timestamp is read from DateTime.UtcNow in the constructor, so it marks when
 * this object was created.
 */
using System;

namespace BioAssemblyBot.Core.SingleCell.StatusEvents
{
	public sealed class WashStationStatusEvent
	{
		/// <summary>
		/// This is the only public field, and unlike the other values it can still be changed after
		/// construction.
		/// </summary>
		public string LocationIdentifier;
		private readonly DateTime _dateTime;
		private readonly string _wellPlateIdentifier;
		private readonly int _wellColumn;
		private readonly int _wellRow;
		
		public WashStationStatusEvent(string locationIdentifier, string wellPlateIdentifier, int wellColumn, int wellRow, Guid dispenseGuid)
		{
			LocationIdentifier = locationIdentifier;
			_wellColumn = wellColumn;
			_wellRow = wellRow;
			_dateTime = DateTime.UtcNow;
			DispenseGuid = dispenseGuid;
			_wellPlateIdentifier = wellPlateIdentifier;
		}

		public DateTime TimeStampUtc => _dateTime;

		public string WellPlateIdentifier => _wellPlateIdentifier;

		public int WellColumn => _wellColumn;

		public int WellRow => _wellRow;

		public Guid DispenseGuid { get; private set; }
	}
}
