namespace BioAssemblyBot.Core.Calibration.AllMotionMechanicalDispenser
{
    /// <summary>
    /// The Polarity for the front bulkhead (Pull) limit switch, can be either Normally Open or Normally Closed.
    /// When setting this property on the machine constants serial/Json file, the developer must consider
    /// which wires are being placed in the configurator software tool's 'Polarity' dropdown in that UI element.
    /// We're using dry contacts on-board the micro controller as the normal state of the smart dispenser motor.
    /// </summary>
    public enum LimitPolarity
    {
        /// <summary>
        /// NormallyClosed is value 0, so it is what an unset value means. Changing the order would
        /// silently flip the meaning of stored values.
        /// </summary>
        NormallyClosed,
        NormallyOpen,
    }
}
