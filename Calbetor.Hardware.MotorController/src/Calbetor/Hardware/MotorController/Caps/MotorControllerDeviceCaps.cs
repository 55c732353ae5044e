/*
 * Capabilities of a motor controller: an identifier and one position-range entry per axis. The
 * parameterless constructor leaves the identifier null with an empty list.
 */
using System.Collections.Generic;
using Calbetor.Hardware.Caps;

namespace Calbetor.Hardware.MotorController.Caps
{
	public class MotorControllerDeviceCaps : DeviceCaps
	{
		public string UniqueIdentifier { get; }

		public IList<AxisCaps<int>> Axes { get; }

		public MotorControllerDeviceCaps()
		{
			Axes = new List<AxisCaps<int>>();
		}

		/// <summary>
		/// Keeps the caller's list itself, so later changes to that list show through Axes.
		/// </summary>
		public MotorControllerDeviceCaps(string uniqueIdentifier, IList<AxisCaps<int>> axes)
		{
			UniqueIdentifier = uniqueIdentifier;
			Axes = axes;
		}
	}
}
