/*
 * Holds settable defaults for an eight-channel pipette: send and receive timeouts, initialization
 * delay, retry limit and volume per step increment.
 */
using System;

namespace BioAssemblyBot.Core.Calibration
{
    [Serializable]
    public sealed class Pipette8ChannelCalibration
    {
        public int SendTimeout { get; set; } = 5000;
        public int ReceiveTimeout { get; set; } = 5000;
        public int InitializationDelay { get; set; } = 5000;
        public int InitRetryAttemptMax { get; set; } = 5;
        public double VolumePerStepIncrement { get; set; } = 0.00825;
    }
}
