/*
 * Holds the air knife service address and a send timeout that defaults to 2000.
 */
using System;

namespace BioAssemblyBot.Core.Calibration
{
    [Serializable()]
    public sealed class AirKnifeCalibration
    {
        public string ServiceAddress { get; set; }
        public int SendTimeout { get; set; } = 2000;
    }
}
