/*
 * Holds a light sensor's identifier and its service host and port, all preset by field
 * initializers.
 */
namespace BioAssemblyBot.Core.Calibration.LightSensor
{

    using log4net;

    using System;

    [Serializable]
    public sealed class LightSensorHardwareCalibration
    {
        public string LightSensorId = "Ocean Optics Flame T-XR1-ES";
        public string ServiceAddress = "localhost";
        public int ServicePort = 5056;
    }
}
