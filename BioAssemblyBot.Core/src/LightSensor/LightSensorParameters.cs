/*
 * Holds a sensor's irradiance bounds and remaining hours as plain settable values with no checks
 * between them, so all three read as zero until assigned.
 */
namespace BioAssemblyBot.Core.LightSensor
{
    public class LightSensorParameters
    {
        private float _minIrradiance;
        private float _maxIrradiance;
        private int _remainingHours;

        public LightSensorParameters()
        {
        }

        public float MinIrradiance { get => _minIrradiance; set => _minIrradiance = value; }

        public float MaxIrradiance { get => _maxIrradiance; set => _maxIrradiance = value; }

        public int RemainingHours { get => _remainingHours; set => _remainingHours = value; }
    }
}
