/*
 * Status of an aspirate job identified by a Guid. It holds the overall success, a list of
 * AspirateTimedEvent items, and impedance, pump pressure and log message URLs, each with an
 * expiration date, mirroring the URL fields of SingleCellToolLogs. Everything is set by the
 * constructor and read through private-set properties.
 */
using System;
using System.Collections.Generic;

namespace BioAssemblyBot.Core.SingleCell.StatusEvents
{
    public class AspirateTimedStatusEvent
    {
        private Guid _guid;
        private bool _aspirateSuccess;
        /// <summary>
        /// Nothing in this class assigns EventsDetected, so it stays null on every instance built
        /// through this constructor.
        /// </summary>
        private bool? _eventsDetected;
        private List<AspirateTimedEvent> _aspirateEvents;

        private string _impedanceUrl;
        private DateTime _impedanceUrlExpirationDateUtc;

        private string _pumpPressureUrl;
        private DateTime _pumpPressureUrlExpirationDateUtc;

        private string _logMessageUrl;
        private DateTime _logMessageUrlExpirationDateUtc;

        /// <summary>
        /// The dates are stored as given; the constructor does not convert them to UTC despite the
        /// names.
        /// </summary>
        public AspirateTimedStatusEvent(
            Guid guid,
            bool aspirateSuccess, List<AspirateTimedEvent> aspirateEvents,
            string impedanceUrl, DateTime impedanceUrlExpirationDateUtc,
            string pumpPressureUrl, DateTime pumpPressureUrlExpirationDateUtc,
            string logMessageUrl, DateTime logMessageUrlExpirationDateUtc
        )
        {
            Guid = guid;

            AspirateSuccess = aspirateSuccess;

            // The caller's list is stored by reference, so later changes to it show through
            // AspirateEvents, and a null list stays null.
            AspirateEvents = aspirateEvents;

            ImpedanceUrl = impedanceUrl;
            ImpedanceUrlExpirationDateUtc = impedanceUrlExpirationDateUtc;

            PumpPressureUrl = pumpPressureUrl;
            PumpPressureUrlExpirationDateUtc = pumpPressureUrlExpirationDateUtc;

            LogMessageUrl = logMessageUrl;
            LogMessageUrlExpirationDateUtc = logMessageUrlExpirationDateUtc;

        }

        public Guid Guid { get { return _guid; } private set { _guid = value; } }
        public bool AspirateSuccess { get { return _aspirateSuccess; } private set { _aspirateSuccess = value; } }
        public bool? EventsDetected { get { return _eventsDetected; } private set { _eventsDetected = value; } }

        public List<AspirateTimedEvent> AspirateEvents { get { return _aspirateEvents; } private set { _aspirateEvents = value; } }

        public string ImpedanceUrl { get { return _impedanceUrl; } private set { _impedanceUrl = value; } }
        public DateTime ImpedanceUrlExpirationDateUtc { get { return _impedanceUrlExpirationDateUtc; } private set { _impedanceUrlExpirationDateUtc = value; } }

        public string PumpPressureUrl { get { return _pumpPressureUrl; } private set { _pumpPressureUrl = value; } }
        public DateTime PumpPressureUrlExpirationDateUtc { get { return _pumpPressureUrlExpirationDateUtc; } private set { _pumpPressureUrlExpirationDateUtc = value; } }

        public string LogMessageUrl { get { return _logMessageUrl; } private set { _logMessageUrl = value; } }
        public DateTime LogMessageUrlExpirationDateUtc { get { return _logMessageUrlExpirationDateUtc; } private set { _logMessageUrlExpirationDateUtc = value; } }
    }
}
