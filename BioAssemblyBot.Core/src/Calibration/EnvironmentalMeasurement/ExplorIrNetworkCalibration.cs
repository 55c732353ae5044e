/*
 * Holds the network settings for a group of ExplorIr units: host and port, an enable flag, the
 * read timeout, the measurement interval and the per-unit calibrations.
 */
using System;
using System.Collections.Generic;

namespace BioAssemblyBot.Core.Calibration.EnvironmentalMeasurement
{
	[Serializable]
	public sealed class ExplorIrNetworkCalibration
	{		
		public string Host { get; set; } = string.Empty;
		public int Port { get; set; }
		public bool IsEnabled { get; set; }
		public int ReadTimeoutMilliseconds { get; set; } = 1000;
		public double MeasurementIntervalSeconds { get; set; } = 10;
		/// <summary>
		/// Starts as an empty list rather than null.
		/// </summary>
		public List<ExplorIrCalibration> ExplorIrList { get; set; } = new List<ExplorIrCalibration>();
	}
}
