/*
 * Holds an is-calibrated flag and three integer levels for the left, middle and right rocker
 * stages. Each is exposed through a property over a private backing field, with no checks.
 */
namespace BioAssemblyBot.Core.Calibration
{
    public class RockerStageCalibration
    {
        public RockerStageCalibration()
        {
        }
        
        private bool mvarIsCalibrated;
        public bool IsCalibrated
        {
            get => mvarIsCalibrated;
            set => mvarIsCalibrated = value;
        }
        
        /// <summary>
        /// The levels default to zero, and no range is enforced, so any int is accepted, including
        /// a negative one.
        /// </summary>
        private int mvarLeftRockerStageLevel;
        public int LeftRockerStageLevel
        {
            get => mvarLeftRockerStageLevel;
            set => mvarLeftRockerStageLevel = value;
        }
        
        private int mvarMiddleRockerStageLevel;
        public int MiddleRockerStageLevel
        {
            get => mvarMiddleRockerStageLevel;
            set => mvarMiddleRockerStageLevel = value;
        }
        
        private int mvarRightRockerStageLevel;
        public int RightRockerStageLevel
        {
            get => mvarRightRockerStageLevel;
            set => mvarRightRockerStageLevel = value;
        }
    }
}
