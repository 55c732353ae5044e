/*
 * Wraps a single-cell dispense response with its Guid, success flag, failure type, event
 * thresholds, tip-extension flag, readable error text and three metric URLs, each with an expiry
 * date. There is one constructor for each outcome. The full one takes a DispenseEventResponse and
 * the metric links, and it requires a failure type whenever success is false. The short one builds
 * a failure-only result with no response and no links. Only the success flag and the failure type
 * can be changed after construction.
 */
using System;
using CALBETOR.SingleCellDispense.Core.Models.Responses;

namespace BioAssemblyBot.Core.SingleCell
{
	public class WrappedDispenseEventResponse
	{
		/// <summary>
		/// Parameterless construction keeps this new random Guid; both other constructors replace
		/// it with the Guid the caller passes.
		/// </summary>
		private readonly Guid _guid = Guid.NewGuid();
		private bool _dispenseSuccess;
		private DispenseFailureType? _dispenseFailureType;
		private DispenseEventResponse _dispenseEventResponse;
		private string _impedanceMetricResponseUrl;
		private DateTime _impedanceMetricResponseExpirationDate;
		private string _pumpPressureMetricResponseUrl;
		private DateTime _pumpPressureMetricResponseExpirationDate;
		private string _logMessageMetricResponseUrl;
		private DateTime _logMessageMetricResponseExpirationDate;
		private int _lowerEventThreshold;
		private int _upperEventThreshold;
		private bool _hasTipExtension;
		private string _humanReadableError;

		/// <summary>
		/// Leaves DispenseSuccess false, the failure type and all references null, and the dates at
		/// DateTime.MinValue.
		/// </summary>
		public WrappedDispenseEventResponse()
		{
		}

		public WrappedDispenseEventResponse(Guid guid, DispenseEventResponse dispenseEventResponse, int lowerEventThreshold, int upperEventThreshold,
			bool hasTipExtension, string impedanceMetricUrl, DateTime impedanceMetricExpirationDate, string pumpPressureMetricUrl,
			DateTime pumpPressureMetricExpirationDate, string logMessageMetricUrl, DateTime logMessageMetricExpirationDate, bool dispenseSuccess,
			string humanReadableError, DispenseFailureType? dispenseFailureType = null)
		{
			_guid = guid;
			DispenseEventResponse = dispenseEventResponse;
			LowerEventThreshold = lowerEventThreshold;
			UpperEventThreshold = upperEventThreshold;
			HasTipExtension = hasTipExtension;
			// Success is stored before the check, so the check reads the property; if it throws,
			// the partly filled object never reaches the caller.
			DispenseSuccess = dispenseSuccess;
			// Example: dispenseSuccess false with dispenseFailureType left at its default null
			// throws NotSupportedException. With dispenseSuccess true, any failure type, null or
			// not, is stored as given.
			if (!DispenseSuccess && dispenseFailureType == null)
			{
				throw new NotSupportedException(@"Dispense failure type  must be set if DispenseSuccess is false.");
			}
			DispenseFailureType = dispenseFailureType;
			ImpedanceMetricResponseUrl = impedanceMetricUrl;
			ImpedanceMetricResponseExpirationDate = impedanceMetricExpirationDate;
			PumpPressureMetricResponseUrl = pumpPressureMetricUrl;
			PumpPressureMetricResponseExpirationDate = pumpPressureMetricExpirationDate;
			LogMessageMetricResponseUrl = logMessageMetricUrl;
			LogMessageMetricResponseExpirationDate = logMessageMetricExpirationDate;
			HumanReadableError = humanReadableError;
		}
		
		/// <summary>
		/// In this failure-only result, DispenseEventResponse and the three URLs stay null, the
		/// expiry dates stay DateTime.MinValue and both thresholds stay 0; the parameter is not
		/// nullable, so a failure type is always set here.
		/// </summary>
		public WrappedDispenseEventResponse(Guid guid, string humanReadableError, DispenseFailureType dispenseFailureType)
		{
			_guid = guid;
			DispenseSuccess = false;
			DispenseFailureType = dispenseFailureType;
			HumanReadableError = humanReadableError;
		}

		/// <summary>
		/// The rule linking success and failure type is checked only in the full constructor; these
		/// two public setters can change either value later without that check.
		/// </summary>
		public bool DispenseSuccess { get => _dispenseSuccess; set => _dispenseSuccess = value; }	
		public DispenseFailureType? DispenseFailureType { get => _dispenseFailureType; set => _dispenseFailureType = value; }
		public DispenseEventResponse DispenseEventResponse { get => _dispenseEventResponse; private set => _dispenseEventResponse = value; }
		public string ImpedanceMetricResponseUrl { get => _impedanceMetricResponseUrl; private set => _impedanceMetricResponseUrl = value; }
		public DateTime ImpedanceMetricResponseExpirationDate { get => _impedanceMetricResponseExpirationDate; private set => _impedanceMetricResponseExpirationDate = value; }
		public string PumpPressureMetricResponseUrl { get => _pumpPressureMetricResponseUrl; private set => _pumpPressureMetricResponseUrl = value; }
		public DateTime PumpPressureMetricResponseExpirationDate { get => _pumpPressureMetricResponseExpirationDate; private set => _pumpPressureMetricResponseExpirationDate = value; }
		public string LogMessageMetricResponseUrl { get => _logMessageMetricResponseUrl; private set => _logMessageMetricResponseUrl = value; }
		public DateTime LogMessageMetricResponseExpirationDate { get => _logMessageMetricResponseExpirationDate; private set => _logMessageMetricResponseExpirationDate = value; }
		public Guid Guid => _guid;
		public int LowerEventThreshold { get => _lowerEventThreshold; private set => _lowerEventThreshold = value; }
		public int UpperEventThreshold { get => _upperEventThreshold; private set => _upperEventThreshold = value; }
		public bool HasTipExtension { get => _hasTipExtension; private set => _hasTipExtension = value; }
		public string HumanReadableError { get => _humanReadableError; private set => _humanReadableError = value; }
	}
}
