/*
 * Holds the result of a dispense calibration run: a Guid, start and end times, the dispense time
 * in seconds, a bin size, the average time between events, a list of impedance range bins, and
 * lower and upper limits. Start, end, dispense time and bin size are fixed at construction. The
 * average, bins and limits keep public setters.
 */
using System;
using System.Collections.Generic;

namespace BioAssemblyBot.Core.SingleCell
{
	public sealed class WrappedDispenseCalibrateEventResponse
	{
		private readonly DateTime _startTime;
		private readonly DateTime _endTime;
		private readonly float _dispenseTimeInSeconds;
		private readonly int _binSize;
		private readonly Guid _guid = Guid.NewGuid();
		private double _averageTimeBetweenEvents;
		private List<ImpedanceRangeResponse> _bins = new List<ImpedanceRangeResponse>();
		private int _lowerLimit;
		private int _upperLimit;

		/// <summary>
		/// Keeps the new random Guid from the field initializer and an empty Bins list, and leaves
		/// everything else at its default; for example, StartTime is DateTime.MinValue and BinSize
		/// is 0.
		/// </summary>
		public WrappedDispenseCalibrateEventResponse()
		{
		}
		
		public WrappedDispenseCalibrateEventResponse(Guid guid, DateTime startTime, DateTime endTime, float dispenseTimeInSeconds, int binSize, double averageTimeBetweenEvents, List<ImpedanceRangeResponse> bins, int lowerLimit, int upperLimit)
		{
			_guid = guid;
			_startTime = startTime;
			_endTime = endTime;
			_dispenseTimeInSeconds = dispenseTimeInSeconds;
			_binSize = binSize;
			AverageTimeBetweenEvents = averageTimeBetweenEvents;
			Bins = bins;
			LowerLimit = lowerLimit;
			UpperLimit = upperLimit;
		}

		public Guid Guid => _guid;
		public DateTime StartTime => _startTime;
		public DateTime EndTime => _endTime;
		public float DispenseTimeInSeconds => _dispenseTimeInSeconds;
		public int BinSize => _binSize;
		public double AverageTimeBetweenEvents { get => _averageTimeBetweenEvents; set => _averageTimeBetweenEvents = value; }
		public List<ImpedanceRangeResponse> Bins { get => _bins; set => _bins = value; }
		public int LowerLimit { get => _lowerLimit; set => _lowerLimit = value; }
		public int UpperLimit { get => _upperLimit; set => _upperLimit = value; }
	}
}
