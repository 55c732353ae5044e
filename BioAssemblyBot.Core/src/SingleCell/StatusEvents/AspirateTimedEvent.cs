/*
 * Immutable record of one aspirate that pairs a timestamp with a TimeSpan, both set once by the
 * constructor; the timestamp is stored as given and is not converted to UTC.
 */
using System;

namespace BioAssemblyBot.Core.SingleCell.StatusEvents
{
    public class AspirateTimedEvent
    {
        private DateTime _aspirateTimestampUtc;
        private TimeSpan _aspirateTimeSpan;

        public AspirateTimedEvent(DateTime aspirateTimestampUtc, TimeSpan aspirateTimeSpan)
        {
            AspirateTimestampUtc = aspirateTimestampUtc;
            AspirateTimespan = aspirateTimeSpan;
        }

        public DateTime AspirateTimestampUtc { get { return _aspirateTimestampUtc; } private set { _aspirateTimestampUtc = value; } }
        public TimeSpan AspirateTimespan { get { return _aspirateTimeSpan; } private set { _aspirateTimeSpan = value; } }

    }
}
