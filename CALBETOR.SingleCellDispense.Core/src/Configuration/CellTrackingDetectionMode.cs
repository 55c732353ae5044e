namespace CALBETOR.SingleCellDispense.Core.Configuration
{
    /// <summary>
    /// Exists only to scope the DetectionMode enum, which is referenced as
    /// CellTrackingDetectionMode.DetectionMode.
    /// </summary>
    public class CellTrackingDetectionMode
    {
        /// <summary>
        /// Zero is the default, so an unset tracker mode means both impedance and ML.
        /// </summary>
        public enum DetectionMode
        {
            ImpedanceAndML = 0,
            MLOnly = 1,
            ImpedanceOnly = 2
        }
    }
}
