/*
 * Result of an aspiration: the event count, whether the hardware aspirated, an error text, and
 * three URL and expiry pairs for impedance, pump pressure and log message data. The constructor
 * requires only the first three values. The URLs default to empty strings and the expiries to new
 * DateTime(), which is DateTime.MinValue.
 */
using System;
using Newtonsoft.Json;

namespace CALBETOR.SingleCellDispense.Core.Models.Responses
{
    public class AspirateEventResponse
    {
        public AspirateEventResponse(int numEvents, bool hardwareAspiratedSuccessfully, string humanReadableError, string impedanceUrl = "", DateTime impedanceUrlExpirationDate = new DateTime(), string pumpPressureUrl = "", DateTime pumpPressureUrlExpirationDate = new DateTime(), string logMessageUrl = "", DateTime logMessageUrlExpirationDate = new DateTime() )
        {
            NumEvents = numEvents;
            HardwareAspiratedSuccessfully = hardwareAspiratedSuccessfully;
            HumanReadableError = humanReadableError;
            ImpedanceUrl = impedanceUrl;
            ImpedanceUrlExpirationDate = impedanceUrlExpirationDate;
            PumpPressureUrl = pumpPressureUrl;
            PumpPressureUrlExpirationDate = pumpPressureUrlExpirationDate;
            LogMessageUrl = logMessageUrl;
            LogMessageUrlExpirationDate = logMessageUrlExpirationDate;
        }

        public int NumEvents { get; set; }
        public bool HardwareAspiratedSuccessfully { get; set; }

        /// <summary>
        /// True only for a positive count, so a zero or negative count reports no events.
        /// </summary>
        public bool HasEvents => NumEvents > 0;

        public string HumanReadableError { get; set; }
        /// <summary>
        /// Unlike most models here, these properties carry no JsonProperty attributes, so the JSON
        /// uses the C# property names.
        /// </summary>
        public string ImpedanceUrl { get; set; }

        public DateTime ImpedanceUrlExpirationDate { get; set; }

        public string PumpPressureUrl { get; set; }

        public DateTime PumpPressureUrlExpirationDate { get; set; }

        public string LogMessageUrl { get; set; }

        public DateTime LogMessageUrlExpirationDate { get; set; }

    }
}
