/*
 * Minimum and maximum position of one axis, in whatever position type P the caller chooses.
 */
using Calbetor.Hardware.Caps;

namespace Calbetor.Hardware.MotorController.Caps
{
	public class AxisCaps<P> : DeviceCaps
	{
		public P MinPosition { get; }
		public P MaxPosition { get; }

		public AxisCaps(P minPosition, P maxPosition)
		{
			MinPosition = minPosition;
			MaxPosition = maxPosition;
		}
	}
}
