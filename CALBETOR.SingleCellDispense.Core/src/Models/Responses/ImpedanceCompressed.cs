/*
 * Compact form of an impedance series: start and end timestamps and a TimeStampHz value, with the
 * readings held as a plain int list instead of timestamped entries.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace CALBETOR.SingleCellDispense.Core.Models.Responses
{
    public class ImpedanceCompressed
    {
        public ImpedanceCompressed(long timeStampStart, long timeStampEnd, long timeStampHz, List<int> impedanceEvents)
        {
            TimeStampStart = timeStampStart;
            TimeStampEnd = timeStampEnd;
            TimeStampHz = timeStampHz;
            // The list passed in is stored by reference and replaces the empty default.
            ImpedanceEvents = impedanceEvents;
        }

        public long TimeStampStart { get; set; }
        public long TimeStampEnd { get; set; }
        public long TimeStampHz { get; set; }

        // sorted list of impedances
        public List<int> ImpedanceEvents { get; set; } = new List<int>();
    }
}
