using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Extensions;

namespace BioAssemblyBot.Core.Physical
{
    /// <summary>
    /// Defines a reference to a BioAssemblyBot cage
    /// </summary>
    public class Cage : PhysicalObject
    {
        #region Fields

        /// <summary>
        /// Reference to GWD Calibration file values
        /// </summary>
        private readonly Calibration.CalibrationValues gwd;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Instantiates a new instance of a Cage
        /// </summary>
        public Cage(IPhysicalProvider physical, Calibration.CalibrationValues calibrationValues) : base(physical)
        {
            gwd = calibrationValues;

            // The cage bounding box is copied from calibration once, at construction. The location
            // methods below read the calibration box directly instead.
            this.BoundingBox = new BoundingBox(
                gwd.RestrictionBoundaries.BABCageRestrictionBoundary.CalibrationBoundingBox.MinPoint.X,
                gwd.RestrictionBoundaries.BABCageRestrictionBoundary.CalibrationBoundingBox.MinPoint.Y,
                gwd.RestrictionBoundaries.BABCageRestrictionBoundary.CalibrationBoundingBox.MinPoint.Z,
                gwd.RestrictionBoundaries.BABCageRestrictionBoundary.CalibrationBoundingBox.MaxPoint.X,
                gwd.RestrictionBoundaries.BABCageRestrictionBoundary.CalibrationBoundingBox.MaxPoint.Y,
                gwd.RestrictionBoundaries.BABCageRestrictionBoundary.CalibrationBoundingBox.MaxPoint.Z);
        }
        #endregion Constructors

        #region Methods

        /// <summary>
        /// Method used to determine if at a specified point the gripper would be within the boundaries of a storage bay
        /// Uses the geometry defined in the GWD file
        /// </summary>
        /// <param name="position"></param>
        /// <returns></returns>
        public bool IsInsideStorageBayEngagementBoundaries(Point3d position)
        {
            // Bay boxes are ignored when no storage bays are configured. An undefined box is
            // skipped before Contains is called on it, so either side can be absent.
            return gwd.StorageBays.Bays.IsNotNullOrEmpty() && (gwd.RestrictionBoundaries.StorageBayRestrictionBoundary.LeftBayBoundingBox.IsDefined && gwd.RestrictionBoundaries.StorageBayRestrictionBoundary.LeftBayBoundingBox.Contains(position) ||
               gwd.RestrictionBoundaries.StorageBayRestrictionBoundary.RightBayBoundingBox.IsDefined && gwd.RestrictionBoundaries.StorageBayRestrictionBoundary.RightBayBoundingBox.Contains(position));
        }

        /// <summary>
        /// Method used to determine if at a specified point the gripper would be within the boundaries of the cage
        /// Uses the geometry defined in the GWD file
        /// </summary>
        /// <param name="position"></param>
        /// <returns></returns>
        public bool IsInsideCageBoundaries(Point3d position)
        {
            return gwd.RestrictionBoundaries.BABCageRestrictionBoundary.CalibrationBoundingBox.Contains(position);
        }

        /// <summary>
        /// Method used to determine if at a specified point within a stage, the gripper would be within the 2D boundaries of the stage.
        /// </summary>
        /// <param name="position"></param>
        /// <returns></returns>
        public bool IsInsideStageBoundaries2D(Point3d position)
        {
            // Only the 2D footprint is tested, so a point at any height above or below a stage
            // still counts as inside it.
            return this.PhysicalProvider.StagesContaining2D(position).IsNotNullOrEmpty();
        }

        public void GetBallparkCageLocations(Point3d point, out CageLocationLeftRight cageLeftRight, out CageLocationFrontBack cageFrontBack, out CageLocationTopBottom cageTopBottom)
        {
            // Unknown is only a default for the out parameters. Every path overwrites all three,
            // with either OutsideOfCage or a half of the cage.
            cageLeftRight = CageLocationLeftRight.Unknown;
            cageFrontBack = CageLocationFrontBack.Unknown;
            cageTopBottom = CageLocationTopBottom.Unknown;
            var cageBoundaries = gwd.RestrictionBoundaries.BABCageRestrictionBoundary.CalibrationBoundingBox;
            // The checks are strict, so a point exactly on a face counts as inside and goes on to
            // be classified. NaN coordinates fail every comparison and also fall through to
            // classification.
            if (point.X > cageBoundaries.MaxPoint.X || point.Y > cageBoundaries.MaxPoint.Y || point.Z > cageBoundaries.MaxPoint.Z ||
                point.X < cageBoundaries.MinPoint.X || point.Y < cageBoundaries.MinPoint.Y || point.Z < cageBoundaries.MinPoint.Z)
            {
                cageLeftRight = CageLocationLeftRight.OutsideOfCage;
                cageFrontBack = CageLocationFrontBack.OutsideOfCage;
                cageTopBottom = CageLocationTopBottom.OutsideOfCage;
                return;
            }

            // Midpoint is MinPoint plus half the extent, per axis. Example: X from 100 to 500
            // gives a midpoint of 300, so X = 300 counts as Left and X = 301 as Right.
            var cageMidpoint = cageBoundaries.MinPoint + ((cageBoundaries.MaxPoint - cageBoundaries.MinPoint) / 2);
            // A point exactly on a midpoint plane is assigned to the lower half: Left, Front or
            // Bottom.
            cageLeftRight = point.X <= cageMidpoint.X ? CageLocationLeftRight.Left : CageLocationLeftRight.Right;
            cageFrontBack = point.Y <= cageMidpoint.Y ? CageLocationFrontBack.Front : CageLocationFrontBack.Back;
            cageTopBottom = point.Z <= cageMidpoint.Z ? CageLocationTopBottom.Bottom : CageLocationTopBottom.Top;
        }
        #endregion Methods
    }
}
