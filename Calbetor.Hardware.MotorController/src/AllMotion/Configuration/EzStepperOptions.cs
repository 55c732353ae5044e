/*
 * Host, port and timing values shared by all devices, plus one EzStepperPerDeviceOptions entry per
 * device. Devices starts as an empty list, so it is only null if set to null.
 */
using System.Collections.Generic;

namespace Calbetor.Hardware.MotorController.Devices.AllMotion.Configuration
{
	public class EzStepperOptions
	{
		public string Host { get; set; }

		public int Port { get; set; }

		public double CommunicationTimeout { get; set; }

		public int ReconnectionDelay { get; set; }

		public int PollingInterval { get; set; }

		public int TerminateWhenBusyMaxAttempts { get; set; }

		public int WaitDurationAfterTerminate { get; set; }

		public List<EzStepperPerDeviceOptions> Devices { get; set; } = new List<EzStepperPerDeviceOptions>();
	}
}
