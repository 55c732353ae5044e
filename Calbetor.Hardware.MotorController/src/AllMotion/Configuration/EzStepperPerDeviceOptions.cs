/*
 * Bus address, axis count and up to four axis option sets for one device; AxisCount defaults to 1.
 */
using System;
using Newtonsoft.Json;

namespace Calbetor.Hardware.MotorController.Devices.AllMotion.Configuration
{
	public sealed class EzStepperPerDeviceOptions
	{
		public int Address { get; set; }

		public int AxisCount { get; set; } = 1;


		/// <summary>
		/// Zero-based: 0 to 3 map to AxisOne to AxisFour, and any other index throws. The axes have
		/// no initializer, so the result may be null.
		/// </summary>
		[JsonIgnore]
		public EzStepperPerAxisOptions this[int index] => index switch
		{
			0 => AxisOne, 
			1 => AxisTwo, 
			2 => AxisThree, 
			3 => AxisFour, 
			_ => throw new ArgumentOutOfRangeException("index"), 
		};

		public EzStepperPerAxisOptions AxisOne { get; set; }

		public EzStepperPerAxisOptions AxisTwo { get; set; }

		public EzStepperPerAxisOptions AxisThree { get; set; }

		public EzStepperPerAxisOptions AxisFour { get; set; }
	}
}
