/*
 * Holds the two integer pin numbers used to configure a peristaltic pump.
 */
namespace Calbetor.Hardware.TissueGripper.Core.Configuration
{
    public class PeristalticPumpConfig
    {
        public int PowerPin { get; set; }
        public int DirectionPin { get; set; }
    }
}
