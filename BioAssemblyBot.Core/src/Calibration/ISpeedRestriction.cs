namespace BioAssemblyBot.Core.Calibration
{
    /// <summary>
    /// Defines a Calibration Restricted Zone for Bioprinting. Any work inside the zone
    /// is performed slower than normal. The points of the bounding box are not
    /// filled with valid data from the factory installation of the robot, and the user
    /// may set a boundary zone to speed up certain processes like auto-tuning flow.
    /// </summary>
    public interface ISpeedRestriction : IBaseRestriction
    {
        /// <summary>
        ///  The six points defining the minimum X,Y and Z, and maximum X,Y and Z of
        /// the bounding box.
        /// </summary>
        CalibrationBoundary CalibrationBoundingBox { get; set; }

        /// <summary>
        /// In the restricted zone, accelerate no higher than this value.
        /// </summary>
        double RestrictedAcceleration { get; set; }

        /// <summary>
        /// In the restricted zone, move no faster that this value.
        /// </summary>
        double RestrictedSpeed { get; set; }

        /// <summary>
        /// The distance from (100,0,0) tool sensor frame position to tip. 
        /// DO NOT SET UNLESS YOU ARE SAVING THIS TO A USER MACHINE CONSTANT.
        /// </summary>
        double RestrictedDistance { get; set; }
    }
}
