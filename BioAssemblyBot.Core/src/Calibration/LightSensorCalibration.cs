/*
 * Holds a list of light sensor settings; the constructor creates the list empty, so a fresh
 * instance has no sensors but a non-null list.
 */
namespace BioAssemblyBot.Core.Calibration
{
    using BioAssemblyBot.Core.Calibration.LightSensor;

    using log4net;

    using System;
    using System.Collections.Generic;

    [Serializable]
    public class LightSensorCalibration
    {
        public LightSensorCalibration()
        {
            this.LightSensors = new List<LightSensorHardwareCalibration>();
        }

        public List<LightSensorHardwareCalibration> LightSensors { get; set; }
    }
}
