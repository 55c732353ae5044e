using System;

namespace CALBETOR.SingleCellDispense.Core.Models
{
    /// <summary>
    /// An impedance event as handled by TiPE, with its own id.
    /// </summary>
    public class TipExtensionDispenseEvent
    {
        public TipExtensionDispenseEvent() { }

        /// <summary>
        /// A fresh EventId is made on every call, so two events built from the same inputs never
        /// share an id.
        /// </summary>
        public TipExtensionDispenseEvent(DateTime capturedUtc, int impedanceValue, DateTime? actualDispenseTimeUtc = null)
        {
            EventId = Guid.NewGuid();
            ImpedanceEventUtc = capturedUtc;
            ImpedanceValue = impedanceValue;
            // Events start out good. Only later processing marks them bad.
            IsBad = false;

            // When no actual dispense time is given, it stays null.
            if (actualDispenseTimeUtc != null)
            {
                ActualDispenseTimeUtc = actualDispenseTimeUtc;
            }
        }

        /// <summary>
        /// Unique guid for the event being processed.
        /// </summary>
        public Guid EventId { get; set; }

        /// <summary>
        /// True when the TiPE's (the Tip Impedance Extension Algorithm) criteria for this is marked as a bad impedance event (e.g. lose droplet).
        /// </summary>
        public bool IsBad { get; set; }

        /// <summary>
        /// The time in UTC when the impedance event was captured.
        /// </summary>
        public DateTime ImpedanceEventUtc { get; set; }

        /// <summary>
        /// The impedance value for the event.
        /// </summary>
        public int ImpedanceValue { get; set; }

        /// <summary>
        /// When TiPE detects a good dispense event, this is the actual point in time that the TiPE considers was the
        /// true moment of when the host dispensed the cell.
        /// </summary>
        public DateTime? ActualDispenseTimeUtc { get; set; }
    }
}
