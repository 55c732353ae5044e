namespace Calbetor.Hardware.Caps
{
    /// <summary>
    /// Define the common members for a device's caps.  
    /// 
    /// Caps are primarily used in the UI to provide forms for configuring a device, and determining what 
    /// features the algorithm should expect to have.
    /// </summary>
    public abstract class DeviceCaps
    {
        /// <summary>
        /// Each Cap object needs a version.
        /// </summary>
        public string Version { get; }

        /// <summary>
        /// Left as Unknown (0) unless a subclass or caller sets it.
        /// </summary>
        public DeviceTypes deviceType;

        protected DeviceCaps()
        {
            this.Version = "1.0.0.0";
        }
    }
}
