/*
 * Holds one setting, the probe's maximum over-travel, which the constructor defaults to 6.35.
 */
using System;

namespace BioAssemblyBot.Core.Calibration
{
    [Serializable]
    public sealed class ProbeCalibration
    {
        public ProbeCalibration()
        {
            MaximumOverTravel = 6.35;
        }
        
        public Double MaximumOverTravel { get; set; }
    }
}
