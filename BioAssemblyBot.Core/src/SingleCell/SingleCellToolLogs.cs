/*
 * Holds the outcome of GetSingleCellToolLogsAsync: a flag for whether the exports reached disk,
 * plus three URLs, each paired with an expiration time. All values are set once through the
 * constructor and exposed through properties with private setters, so callers can only read them.
 * On failure the provider fills it with false, empty strings and DateTime.MinValue, so callers
 * should check SuccessfullyRetrievedAndCommittedToDisk before using any URL.
 */
using System;

namespace BioAssemblyBot.Core.SingleCell
{
    public class SingleCellToolLogs
    {
        private bool _successfullyRetrievedAndCommittedToDisk;

        private string _impedanceUrl;
        private DateTime _impedanceUrlExpirationDate;

        private string _pumpPressureUrl;
        private DateTime _pumpPressureUrlExpirationDate;

        private string _logMessageUrl;
        private DateTime _logMessageUrlExpirationDate;

        /// <summary>
        /// Parameters arrive as URL/expiration pairs in the order impedance, pump pressure, log
        /// messages; the provider passes the same expiration instant for all three.
        /// </summary>
        public SingleCellToolLogs(
            bool successfullyRetrievedAndCommittedToDisk,
            string impedanceUrl, DateTime impedanceUrlExpirationDate,
            string pumpPressureUrl, DateTime pumpPressureUrlExpirationDate,
            string logMessageUrl, DateTime logMessageUrlExpirationDate)
        {
            SuccessfullyRetrievedAndCommittedToDisk = successfullyRetrievedAndCommittedToDisk;

            ImpedanceUrl = impedanceUrl;
            ImpedanceUrlExpirationDate = impedanceUrlExpirationDate;

            PumpPressureUrl = pumpPressureUrl;
            PumpPressureUrlExpirationDate = pumpPressureUrlExpirationDate;

            LogMessageUrl = logMessageUrl;
            LogMessageUrlExpirationDate = logMessageUrlExpirationDate;
        }

        public bool SuccessfullyRetrievedAndCommittedToDisk { get { return _successfullyRetrievedAndCommittedToDisk; } private set { _successfullyRetrievedAndCommittedToDisk = value; } }

        public string ImpedanceUrl { get { return _impedanceUrl; } private set { _impedanceUrl = value; } }
        public DateTime ImpedanceUrlExpirationDate { get { return _impedanceUrlExpirationDate; } private set { _impedanceUrlExpirationDate = value; } }

        public string PumpPressureUrl { get { return _pumpPressureUrl; } private set { _pumpPressureUrl = value; } }
        public DateTime PumpPressureUrlExpirationDate { get { return _pumpPressureUrlExpirationDate; } private set { _pumpPressureUrlExpirationDate = value; } }

        public string LogMessageUrl { get { return _logMessageUrl; } private set { _logMessageUrl = value; } }
        public DateTime LogMessageUrlExpirationDate { get { return _logMessageUrlExpirationDate; } private set { _logMessageUrlExpirationDate = value; } }
    }
}
