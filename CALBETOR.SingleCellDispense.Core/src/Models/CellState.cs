namespace CALBETOR.SingleCellDispense.Core.Models
{

    /// <summary>
    /// When an impedance event is captured, we want to record and match it with any other information we
    /// know - for example here we mark whether the event is known to be organoid or not
    /// </summary>
    public enum CellState
    {
        /// <summary>
        /// Zero is the default, so an event that has never been classified reads as UNKNOWN.
        /// </summary>
        UNKNOWN = 0,    // Unknown/not classified
        /// <summary>
        /// The only state that means a good cell. All the BAD_* values mean a rejection.
        /// </summary>
        GOOD = 1,       // A good organoid
        /// <summary>
        /// Two objects too close together to tell apart.
        /// </summary>
        BAD_TOO_CLOSE = 2,      // A bad organoid - too close to prior organoid to differentiate.
        /// <summary>
        /// Impedance below the accepted range.
        /// </summary>
        BAD_IMPEDANCE_LOW = 3,
        /// <summary>
        /// Impedance above the accepted range.
        /// </summary>
        BAD_IMPEDANCE_HIGH = 4,
        /// <summary>
        /// Rejected on timing rather than on the object itself.
        /// </summary>
        BAD_TIMING = 5,
        /// <summary>
        /// Not yet confirmed good or bad.
        /// </summary>
        PROBATIONARY = 6,
        /// <summary>
        /// Rejected because classification was not certain.
        /// </summary>
        BAD_UNCERTAIN = 7
    }
}
