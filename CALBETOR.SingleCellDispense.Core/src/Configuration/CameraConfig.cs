namespace CALBETOR.SingleCellDispense.Core.Configuration
{
    /// <summary>
    /// Numeric values are part of the contract whenever the mode is stored or sent as a number, so
    /// reordering or renumbering changes what saved configurations mean.
    /// </summary>
    public enum CameraMode 
    {
        /// <summary>
        /// Zero is the default, so a camera config that omits the mode gets a still-frame camera.
        /// </summary>
        STILL = 0,
        /// <summary>
        /// Continuous capture served on the camera's Port.
        /// </summary>
        STREAM = 1,
    }

    /// <summary>
    /// Camera Parameters
    /// </summary>
    public class CameraConfig
    {
        /// <summary>
        /// Determines whether or not a camera is installed to the tool
        /// </summary>
        public bool Enabled { get; set; }
        /// <summary>
        /// Get or sets the operation mode for the camera associated with a tool.
        /// Streaming should be used to continuously capture and stream video. Tool responsibilities
        /// are still going to remain on the tool.
        /// Still should be used to get a still frame from the camera. Tool responsibilities
        /// will be consolidated using the stage manager for image capture
        /// </summary>
        public CameraMode Mode { get; set; }
        /// <summary>
        /// Gets or sets the video streaming port, the tool is hosting to stream out video regardless of status, for this camera.
        /// Defaults to 8888.
        /// </summary>
        public int Port { get; set; } = 8888;
    }
}
