/*
 * JSON model of one timestamped impedance sample in the Metrics namespace. It is separate from the
 * ImpedanceEntry nested in DispenseJournal.
 */
using Newtonsoft.Json;

namespace CALBETOR.SingleCellDispense.Core.Models.Metrics
{
    public class ImpedanceEntry
    {
        public ImpedanceEntry() { }

        public ImpedanceEntry(long timeStamp, int impedance)
        {
            TimeStamp = timeStamp;
            Impedance = impedance;
        }

        [JsonProperty("timeStamp")]
        public long TimeStamp { get; set; }

        [JsonProperty("impedance")]
        public int Impedance { get; set; }
    }
}
