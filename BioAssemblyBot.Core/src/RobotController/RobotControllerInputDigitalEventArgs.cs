/*
 * Event data reporting a digital input's signal: the timestamp goes to the base class, while the
 * input identifier and its boolean signal are stored as data contract members.
 */
using System;
using System.Runtime.Serialization;
using BioAssemblyBot.Core.Calibration.Gpio;

namespace BioAssemblyBot.Core.RobotController
{
	[DataContractAttribute]
	public class RobotControllerInputDigitalEventArgs : RobotControllerStatusUpdateEventArgs
	{
		public RobotControllerInputDigitalEventArgs(DateTime when, bool signal, InputDigitalEnum inputEnum) :
			base(when)
		{
			Signal = signal;
			InputDigitalEnum = inputEnum;
		}

		[DataMember]
		public InputDigitalEnum InputDigitalEnum { get; set; }

		[DataMember]
		public bool Signal { get; set; }
	}
}
