using System;
using CALBETOR.Core.Geometry;

namespace BioAssemblyBot.Core.Calibration
{
    /// <summary>
    /// A quick three point level for the bioprinter
    /// </summary>
    [Serializable]
    public class LevelCalibration
    {
        /// <summary>
        /// Quick calibration of published new, discarded containers
        /// </summary>
        public LevelCalibration()
        {
            // These three points define the default levelling plane, and all of them sit at the
            // same height of 2.
            this.Back = new Point3d(-30f, 15f, 2f);
            this.FrontLeft = new Point3d(-144f, -167f, 2f);
            this.FrontRight = new Point3d(110f, -167f, 2f);

            // These are the default motion settings for moving between the levelling points.
            this.Speed = 600;
            this.Acceleration = 250;
        }

        public Point3d Back { get; set; }

        public Point3d FrontLeft { get; set; }

        public Point3d FrontRight { get; set; }

        public double Speed { get; set; }

        public double Acceleration { get; set; }
    }
}
