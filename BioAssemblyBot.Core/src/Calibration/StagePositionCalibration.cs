/*
 * Records a stage calibration as four corner poses, six more poses named A to F, and an
 * is-calibrated flag. Each is held in a private backing field behind a plain property. Every pose
 * starts as a newly built SixAxisPoint, so reading one before calibration returns that default
 * point. Nothing ties IsCalibrated to whether the poses were ever set.
 */
using CALBETOR.Core.Geometry;
using System;

namespace BioAssemblyBot.Core.Calibration
{
    public class StagePositionCalibration
    {
        /// <summary>
        /// Empty on purpose; all defaults come from the field initializers.
        /// </summary>
        public StagePositionCalibration()
        {
        }

        private Boolean mvarIsCalibrated;
        /// <summary>
        /// Defaults to false. Setting it neither checks nor changes any pose, so callers must keep
        /// the flag and the poses consistent.
        /// </summary>
        public Boolean IsCalibrated
        {
            get => mvarIsCalibrated;
            set => mvarIsCalibrated = value;
        }

        private SixAxisPoint mvarRearLeftCorner = new SixAxisPoint();
        public SixAxisPoint RearLeftCorner
        {
            get => mvarRearLeftCorner;
            set => mvarRearLeftCorner = value;
        }

        private SixAxisPoint mvarRearRightCorner = new SixAxisPoint();
        public SixAxisPoint RearRightCorner
        {
            get => mvarRearRightCorner;
            set => mvarRearRightCorner = value;
        }

        private SixAxisPoint mvarFrontLeftCorner = new SixAxisPoint();
        public SixAxisPoint FrontLeftCorner
        {
            get => mvarFrontLeftCorner;
            set => mvarFrontLeftCorner = value;
        }

        private SixAxisPoint mvarFrontRightCorner = new SixAxisPoint();
        public SixAxisPoint FrontRightCorner
        {
            get => mvarFrontRightCorner;
            set => mvarFrontRightCorner = value;
        }

        /// <summary>
        /// Positions A to F follow the same pattern as the corners; nothing here checks their order
        /// or the spacing between them.
        /// </summary>
        private SixAxisPoint mvarPositionA = new SixAxisPoint();
        public SixAxisPoint PositionA
        {
            get => mvarPositionA;
            set => mvarPositionA = value;
        }

        private SixAxisPoint mvarPositionB = new SixAxisPoint();
        public SixAxisPoint PositionB
        {
            get => mvarPositionB;
            set => mvarPositionB = value;
        }

        private SixAxisPoint mvarPositionC = new SixAxisPoint();
        public SixAxisPoint PositionC
        {
            get => mvarPositionC;
            set => mvarPositionC = value;
        }

        private SixAxisPoint mvarPositionD = new SixAxisPoint();
        public SixAxisPoint PositionD
        {
            get => mvarPositionD;
            set => mvarPositionD = value;
        }

        private SixAxisPoint mvarPositionE = new SixAxisPoint();
        public SixAxisPoint PositionE
        {
            get => mvarPositionE;
            set => mvarPositionE = value;
        }

        private SixAxisPoint mvarPositionF = new SixAxisPoint();
        public SixAxisPoint PositionF
        {
            get => mvarPositionF;
            set => mvarPositionF = value;
        }
    }
}
