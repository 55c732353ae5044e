namespace BioAssemblyBot.Core.Calibration
{
    using BioAssemblyBot.Core.Physical;

    using log4net;

    using System;
    using System.Xml.Serialization;
    
    [Serializable]
    public class MeasureStageLevelCalibration
    {
        public MeasureStageLevelCalibration()
        {
            // Defaults to requiring manual leveling until the XML says otherwise.
            this.RequiresManualLeveling = true;
            // Starts empty so that a missing list in the file leaves an empty array, not null.
            this.SamplingPositions = new StageSamplingPosition[] { };
        }

        /// <summary>
        /// Gets or sets a value indicating whether the stage must be manually leveled.
        /// </summary>
        [XmlAttribute]
        public bool RequiresManualLeveling { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the stage level measurements are calibrated.
        /// </summary>
        [XmlAttribute]
        public bool IsCalibrated { get; set; }

        /// <summary>
        /// Gets or sets the starting height of the measuring process to prevent damage to the z-axis carriage.
        /// </summary>
        [XmlAttribute]
        public double StartingHeight { get; set; }

        /// <summary>
        /// Gets or sets the minimum allowed height to prevent damage to the z-axis carriage.
        /// </summary>
        [XmlAttribute]
        public double MinimumHeight { get; set; }

        /// <summary>
        /// Gets or sets the stage sampling positions.
        /// </summary>
        public StageSamplingPosition[] SamplingPositions { get; set; }
    }
}
