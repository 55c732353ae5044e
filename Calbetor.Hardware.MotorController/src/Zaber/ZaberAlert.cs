/*
 * Immutable record pairing an axis number with whether that axis is busy.
 */
namespace Calbetor.Hardware.MotorController.Devices.Zaber
{
    public class ZaberAlert
    {
        public  readonly int AxisNumber;
        public  readonly bool IsBusy;

        public ZaberAlert(int axisNumber, bool isBusy)
        {
            AxisNumber = axisNumber;
            IsBusy = isBusy;
        }
    }
}
