namespace CALBETOR.SingleCellDispense.Core.Models
{
    /// <summary>
    /// Represents the digital pin position state.  On many micro controllers, we are
    /// setting the state of digital gpio pins, which is the more simple control pattern than
    /// analog GPIO.
    /// </summary>
    public enum DigitalPinPosition
    {
        /// <summary>
        /// Unknown
        /// </summary>
        UNKNOWN = 0,

        /// <summary>
        /// High: +5V
        /// </summary>
        HIGH = 1,

        /// <summary>
        /// LOW: 0V
        /// </summary>
        LOW = 2
    }
}
