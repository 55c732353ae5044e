/*
 * Carries the outcome of one dispense, keyed by its Guid, as an event whose values are all set by
 * the constructor: a success flag, an optional failure type, an extrusion flag, lists of events
 * and images, and three URLs each paired with a UTC expiry. DispenseImage wraps one image URL and
 * converts its Unix-timestamp expiry to a UTC DateTime once, when it is built. When
 * Newtonsoft.Json writes the event and no failure type is set, both failure fields are left out.
 */
using System;
using System.Collections.Generic;
using CALBETOR.SingleCellDispense.Core.Models.Responses;
using Newtonsoft.Json;

namespace BioAssemblyBot.Core.SingleCell.StatusEvents
{
	public class DispenseEventsStatusEvent
	{
		public DispenseEventsStatusEvent(Guid guid, bool dispenseSuccess, DispenseFailureType? dispenseFailureType, bool materialExtruded,
			List<DispenseEvent> dispenseEvents, List<DispenseImage> dispenseImages, string impedanceUrl,
			DateTime impedanceUrlExpirationDateUtc, string pumpPressureUrl, DateTime pumpPressureUrlExpirationDateUtc,
			string logMessageUrl, DateTime logMessageUrlExpirationDateUtc)
		{
			Guid = guid;
			DispenseSuccess = dispenseSuccess;
			DispenseFailureType = dispenseFailureType;
			MaterialExtruded = materialExtruded;
			DispenseEvents = dispenseEvents;
			DispenseImages = dispenseImages;
			ImpedanceUrl = impedanceUrl;
			ImpedanceUrlExpirationDateUtc = impedanceUrlExpirationDateUtc;
			PumpPressureUrl = pumpPressureUrl;
			PumpPressureUrlExpirationDateUtc = pumpPressureUrlExpirationDateUtc;
			LogMessageUrl = logMessageUrl;
			LogMessageUrlExpirationDateUtc = logMessageUrlExpirationDateUtc;
		}

		public Guid Guid { get; }
		
		public bool DispenseSuccess { get; }

		/// <summary>
		/// Null on success; NullValueHandling.Ignore makes Newtonsoft leave the property out of the
		/// JSON instead of writing null.
		/// </summary>
		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		public DispenseFailureType? DispenseFailureType { get; }
		
		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		public string DispenseFailureTypeHumanReadableError
		{
			get
			{
				// Returns null when no failure type is set, so the attribute above drops this
				// field as well; otherwise the text comes from Utilities.DescriptionAttr.
				if (!DispenseFailureType.HasValue) return null;
				return Utilities.DescriptionAttr(DispenseFailureType);
			}
		}   
		
		public bool MaterialExtruded { get; }
		public List<DispenseEvent> DispenseEvents { get; }
		/// <summary>
		/// The constructor assigns this property, so the list that was passed in replaces the empty
		/// initial list, even when it is null.
		/// </summary>
		public List<DispenseImage> DispenseImages { get; } = new List<DispenseImage>();

		public string ImpedanceUrl { get; }
		public DateTime ImpedanceUrlExpirationDateUtc { get; }
		public string PumpPressureUrl { get; }
		public DateTime PumpPressureUrlExpirationDateUtc { get; }
		public string LogMessageUrl { get; }
		
		public DateTime LogMessageUrlExpirationDateUtc { get; }
	}
	
	public class DispenseImage
	{
		private readonly string _url;
		private readonly DateTime _expirationDateUtc;
		
		public DispenseImage(string url, long expirationDateUnixTimestamp)
		{
			_url = url;
			// The conversion runs once here through SingleCellProvider.ConvertEpochToUTC, and
			// ExpirationDateUtc returns the stored result.
			_expirationDateUtc = SingleCellProvider.ConvertEpochToUTC(expirationDateUnixTimestamp);
		}
		
		public string Url => _url;
		
		public DateTime ExpirationDateUtc => _expirationDateUtc;
		
	}
}
