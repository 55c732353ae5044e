using CALBETOR.Core.Geometry;

namespace BioAssemblyBot.Core.Calibration
{
    /// <summary>
    /// Pairs the arm pose and the measured tool tip with a reference point on the stage.
    /// </summary>
    public class TipToStageOffsetCalibration
    {
        public TipToStageOffsetCalibration()
        {
        }

        public Device ToolSensorType { get; set; }

        public Point3d PointOnStage { get; set; }

        public SixAxisPoint WorldPosition { get; set; }

        public SixAxisPoint WorldToolTipPosition { get; set; } //Tool TIp position when arm is at WorldPosition

        public Point3d MeasuredToolTipDetectionPoint { get; set; } //Measured with ToolSensor

        public Point3d TipOffset { get; set; } //Represents the difference in tool tip location versus its exact calibration position e.g. for PointOnStage measured with MeasuredToolTipDetectionPoint


        /// <summary>
        /// Returns a point only when an offset calibration exists, it was taken with the dual
        /// camera tool sensor, and that sensor is enabled. In every other case it returns null, so
        /// callers must handle a missing point.
        /// </summary>
        public static Point3d GetPointOnStage(CalibrationValues calibration)
        {
            if (calibration.TipToStageOffset == null) {
                return null;
            }
            if (calibration.TipToStageOffset.ToolSensorType == Device.DualCameraToolSensor) {
                if (!calibration.ToolSensor.Enabled) {
                    return null;
                }
                return calibration.TipToStageOffset.PointOnStage;
            }
            else {
                return null;
            }
        }
    }
}
