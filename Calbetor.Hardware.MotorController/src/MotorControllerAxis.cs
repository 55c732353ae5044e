/*
 * Mutable per-axis record holding an address, a microstep size, speed and acceleration limits, and
 * a busy flag. The shorter constructor sets only the address and microstep size, leaving the four
 * limits at 0 and IsBusy false.
 */
namespace Calbetor.Hardware.MotorController.Devices
{
    public class MotorControllerAxis
    {
        public int Address;
        public double MicrostepSize;
        public double MinimumSpeed;
        public double MaximumSpeed;
        public double MinimumAcceleration;
        public double MaximumAcceleration;

        public bool IsBusy;

        public MotorControllerAxis(int address, double microstepSize)
        {
            Address = address;
            MicrostepSize = microstepSize;
        }

        public MotorControllerAxis(int address, double microstepSize,
            double minimumSpeed, double maximumSpeed, double minimumAcceleration, double maximumAcceleration)
        {
            Address = address;
            MicrostepSize = microstepSize;
            MinimumSpeed = minimumSpeed;
            MaximumSpeed = maximumSpeed;
            MinimumAcceleration = minimumAcceleration;
            MaximumAcceleration = maximumAcceleration;
        }
    }
}
