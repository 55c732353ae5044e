/*
 * Immutable record of one dispense: its timestamp and TimeSpan, an impedance reading with its own
 * timestamp, lower and upper event thresholds, and a tip-extension flag. All values come from the
 * constructor and are read through private-set properties.
 */
using System;

namespace BioAssemblyBot.Core.SingleCell.StatusEvents
{
    public class DispenseEvent
    {
        private DateTime _dispenseTimestampUtc;
        private TimeSpan _dispenseTimeSpan;
        private int _impedanceValue;
        private DateTime _impedanceTimestampUtc;
        private int _lowerEventThreshold;
        private int _upperEventThreshold;
        private bool _hasTipExtension;

        /// <summary>
        /// Values are stored as given: the constructor does not compare the lower threshold with
        /// the upper one or check the impedance against them. The impedance timestamp is kept apart
        /// from the dispense timestamp, so the two can differ.
        /// </summary>
        public DispenseEvent(DateTime dispenseTimestampUtc, TimeSpan dispenseTimeSpan, int impedanceValue, DateTime impedanceTimestampUtc, int lowerEventThreshold, int upperEventThreshold, bool hasTipExtension)
        {
            DispenseTimestampUtc = dispenseTimestampUtc;
            DispenseTimespan = dispenseTimeSpan;
            ImpedanceTimestampUtc = impedanceTimestampUtc;
            ImpedanceValue = impedanceValue;
            LowerEventThreshold = lowerEventThreshold;
            UpperEventThreshold = upperEventThreshold;
            HasTipExtension = hasTipExtension;
        }

        public DateTime DispenseTimestampUtc { get { return _dispenseTimestampUtc; } private set { _dispenseTimestampUtc = value; } }
        public TimeSpan DispenseTimespan { get { return _dispenseTimeSpan; } private set { _dispenseTimeSpan = value; } }

        public int ImpedanceValue { get { return _impedanceValue; } private set { _impedanceValue = value; } }
        public DateTime ImpedanceTimestampUtc { get { return _impedanceTimestampUtc; } private set { _impedanceTimestampUtc = value; } }

        public int LowerEventThreshold { get { return _lowerEventThreshold; } private set { _lowerEventThreshold = value; } }
        public int UpperEventThreshold { get { return _upperEventThreshold; } private set { _upperEventThreshold = value; } }

        public bool HasTipExtension { get { return _hasTipExtension; } private set { _hasTipExtension = value; } }
    }
}
