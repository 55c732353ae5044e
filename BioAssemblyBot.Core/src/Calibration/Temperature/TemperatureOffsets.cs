/*
 * Groups the temperature corrections that are added to a calibrated reading: one fixed value for
 * readings taken on the robot arm, and a list of per-storage-bay values that are matched by Id.
 */
using MathNet.Numerics;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace BioAssemblyBot.Core.Calibration.Temperature
{
    public class TemperatureOffsets
    {
        private float _OffsetOnRobotArmCelsius;

        public List<TemperatureStorageBayOffset> StorageBays;

        public TemperatureOffsets()
        {
            StorageBays = new List<TemperatureStorageBayOffset>();
        }

        [XmlAttribute]
        public float OffsetOnRobotArmCelsius {
            get { return _OffsetOnRobotArmCelsius; }
            set { _OffsetOnRobotArmCelsius = value; }
        }
    }
}
