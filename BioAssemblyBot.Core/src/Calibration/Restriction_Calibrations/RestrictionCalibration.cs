/*
 * Describes the restriction zones read from calibration. One container creates a storage-bay zone,
 * an arm-speed zone, a cage zone and a stage engagement zone. Each derives from
 * BaseRestrictionCalibration and tags itself with a CalibrationRestrictionType. Every boundary
 * object builds its CalibrationBoundary boxes up front, so a new object holds no null box. The
 * storage-bay type adds serializer hooks that leave undefined bay boxes out of the output.
 */
using System;
using System.Xml.Serialization;

namespace BioAssemblyBot.Core.Calibration.Restriction_Calibrations
{
    [Serializable]
    public sealed class RestrictionBoundaryCalibration
    {
        /// <summary>
        /// All four boundaries are created here, so a calibration that lacks any of them still
        /// yields default objects rather than nulls.
        /// </summary>
        public RestrictionBoundaryCalibration()
        {
            StorageBayRestrictionBoundary = new StorageBayRestrictionBoundary();
            RobotArmSpeedRestrictionBoundary = new RobotArmSpeedBoundary();
            BABCageRestrictionBoundary = new BABCageBoundary();
            StageEngagementAreaBoundary = new StageEngagementBoundary();
        }
        
        public StorageBayRestrictionBoundary StorageBayRestrictionBoundary { get; set; }
        public RobotArmSpeedBoundary RobotArmSpeedRestrictionBoundary { get; set; }
        public BABCageBoundary BABCageRestrictionBoundary { get; set; }
        public StageEngagementBoundary StageEngagementAreaBoundary { get; set; }
        
    }

    [Serializable]
    public sealed class BABCageBoundary: BaseRestrictionCalibration
    {
        public BABCageBoundary()
        {
            CalibrationBoundingBox = new CalibrationBoundary();
            // Tagged Zone, like the storage-bay and stage engagement boundaries; only the
            // arm-speed boundary uses Speed.
            RestrictionType = CalibrationRestrictionType.Zone;
        }
        
        public CalibrationBoundary CalibrationBoundingBox { get; set; }
    }

    [Serializable]
    public sealed class RobotArmSpeedBoundary: BaseRestrictionCalibration, ISpeedRestriction
    {
        public RobotArmSpeedBoundary()
        {
            RestrictionType = CalibrationRestrictionType.Speed;
            CalibrationBoundingBox = new CalibrationBoundary();
        }
        public CalibrationBoundary CalibrationBoundingBox { get; set; }
        
        [XmlAttribute]
        public double RestrictedAcceleration { get; set; }
        
        [XmlAttribute]
        public double RestrictedSpeed { get; set; }
        
        [XmlAttribute]
        public double RestrictedDistance { get; set; }
    }

    [Serializable]
    public class StorageBayRestrictionBoundary : BaseRestrictionCalibration
    {
        public StorageBayRestrictionBoundary()
        {
            RestrictionType = CalibrationRestrictionType.Zone;
            LeftBayBoundingBox = new CalibrationBoundary();
            RightBayBoundingBox = new CalibrationBoundary();
        }

        /// <summary>
        /// XmlSerializer finds ShouldSerialize methods by their names; when this returns false, the
        /// left bay box is left out. The method reads IsDefined directly, so the box must not be
        /// null when saving.
        /// </summary>
        public bool ShouldSerializeLeftBayBoundingBox()
        {
            return LeftBayBoundingBox.IsDefined;
        }
        public CalibrationBoundary LeftBayBoundingBox { get; set; }
        
        /// <summary>
        /// Same rule for the right bay box. The two boxes are decided separately, so either can be
        /// written without the other.
        /// </summary>
        public bool ShouldSerializeRightBayBoundingBox()
        {
            return RightBayBoundingBox.IsDefined;
        }
        public CalibrationBoundary RightBayBoundingBox { get; set; }
       
    }
    
    [Serializable]
    public class StageEngagementBoundary : BaseRestrictionCalibration
    {
        public StageEngagementBoundary()
        {
            RestrictionType = CalibrationRestrictionType.Zone;
            CalibrationBoundingBox = new CalibrationBoundary();
        }
        
        public CalibrationBoundary CalibrationBoundingBox { get; set; }
       
    }
}
