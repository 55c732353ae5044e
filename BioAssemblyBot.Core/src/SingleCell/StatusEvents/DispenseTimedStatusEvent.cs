using System;

namespace BioAssemblyBot.Core.SingleCell.StatusEvents
{
	/// <summary>
	/// Lightweight record pairing a dispense guid with its outcome, a UTC timestamp and a duration.
	/// Getter-only properties, so values are fixed at construction.
	/// </summary>
	public class DispenseTimedStatusEvent
	{
		/// <summary>
		/// StatusEvent data to contain information associated with the dispense GUID.
		/// The latencies provided are limited by their accuracies.
		/// </summary>
		/// <param name="guid">BioAssemblyBot dispense request guid.</param>
		/// <param name="dispenseSuccess">True is pulse and retract good.</param>
		/// <param name="timestampUtc">Timestamp the event occurred at.</param>
		/// <param name="timeSpan">TimeSpan the event occurred at.</param>
		public DispenseTimedStatusEvent(Guid guid, bool dispenseSuccess, DateTime timestampUtc, TimeSpan timeSpan)
		{
			Guid = guid;
			DispenseSuccess = dispenseSuccess;
			TimestampUtc = timestampUtc;
			TimeSpan = timeSpan;
		}

		public Guid Guid { get; }
		public bool DispenseSuccess { get; }
		public DateTime TimestampUtc { get; }
		public TimeSpan TimeSpan { get; }
	}
}
