namespace CALBETOR.SingleCellDispense.Core.Configuration
{
    /// <summary>
    /// Represents cell tracker configuration
    /// </summary>
    public class CellTrackerConfig
    {
        /// <summary>
        /// The minimum pixel distance between objects that can be considered two distinctive individual objects.
        /// </summary>
        public int CellToCellMinimumPixelDistance { get; set; }

        /// <summary>
        /// How far can a object travel from origin, in relative distance, before its considered a lost object or new distinctive object if still visible.
        /// This is used across all axis values (x,y,) - By using the Y-Axis, the X-Axis, and the shortest path for a hypotenuse calculation we can cover nearly the entire tip area.
        /// </summary>
        public int CellTrackingMaxTravelPixelDistance { get; set; }

        /// <summary>
        /// How far can objects travel from the origin under normal flow - Forward direction. While X-Axis is not aligned to the tip like the Y-Axis primarily is, there is some calibration to
        /// where the image is captured by the camera.  Its possible to use this to our advantage if its determined by engineering that we can narrow the X-Axis to help filter out tracking objects quickly.
        /// </summary>
        public int CellTrackingMaxTravelPixelDistanceMovingX { get; set; }

        /// <summary>
        /// How far can objects travel from the origin when the medium is stationary - Forward direction.
        /// </summary>
        public int CellTrackingMaxTravelPixelDistanceStationaryX { get; set; }

        /// <summary>
        /// How far can objects travel from the origin under normal flow - Reverse direction (backwards).
        /// </summary>
        public int CellTrackingMaxTravelPixelReverseDistance { get; set; }

        /// <summary>
        /// When the tool first starts, occasionally a small amount of residue backflows into the tip before settling into the cell tracking max travel origin establishment.
        /// Usually this is very nominal and in small quantities of objects. This configuration can be used to narrow the distance able to travel when the pump just initialized.
        /// </summary>
        public int CellTrackingMaxTravelPixelStartupReverseDistance { get; set; }

        /// <summary>
        /// When actively detecting if an object is considered a new object, there is a configurable threshold that once exceeded, the object cannot be considered a new object even
        /// if it does not necesarily share any commonality to existing known objects under the distance configurations.
        /// </summary>
        public int NewCellMaximumImpedanceTipPixelDistance { get; set; }

        /// <summary>
        /// A rolling confidence is tracked for objects that are found in motion. Once that confidence is above 0, the object is considered immutable to the tip aperatures (x and y).
        /// This confidence is configurable to the deployment site how conservative they would like to be on calling a good or bad cell during the detection
        /// </summary>
        public float CellTrackingRequiredRollingConfidence { get; set; }

        /// <summary>
        /// General buffer distance to keep objects that are outside the boundary of tip apertures and within pump fluid speed/origin from the tip initially found.
        /// This will help contain them to the outside of the tip till they become in view of capture and detection thus providing a cleaner transition to color inferenced detection.
        /// </summary>
        public int CellTrackingGeneralDispenseBufferDistance { get; set; }

        /// <summary>
        /// Once objects are considered a good cell, this buffer distance is used to help determine the aperature clean reached in the forward direction, so that objects that following can be held back outside in the buffer zone
        /// until it is clear to dispense good objects. This will help optimize the number of good cells dispensed into well, without contaminating well with bad cells
        /// This is used for the x direction (dimension)
        /// </summary>
        public int CellTrackingGoodCellDispenseForwardBufferDistance { get; set; }

        /// <summary>
        /// Once objects are considered a good cell, this buffer distance is used to help determine the aperature clean reached in the reverse direction, so that objects that following can be held back outside in the buffer zone
        /// until it is clear to dispense good objects. This will help optimize the number of good cells dispensed into well, without contaminating the aperature with bad objects.
        /// This is used for the x direction (dimension)
        /// </summary>
        public int CellTrackingGoodCellDispenseReverseBufferDistance { get; set; }

        /// <summary>
        /// Determines how the tracking algorithm detects cells.
        /// Options are Impedance pulses + ML inference, ML only, or Impedance only (acoustic).
        /// </summary>
        public CellTrackingDetectionMode.DetectionMode CellTrackingDetectionMode { get; set; }

        /// <summary>
        /// Which ML model to use for cell/object detection.
        /// </summary>
        public string CellModel { get; set; } = string.Empty;
    }
}
