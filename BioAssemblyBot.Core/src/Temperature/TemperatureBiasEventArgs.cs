using BioAssemblyBot.Core.Physical;
using System;
using System.Runtime.Serialization;

namespace BioAssemblyBot.Core.Temperature
{
	/// <summary>
	///     Model for tool temperature biases to reverse-engineer the temperature of the Machine (typically, analog signals for
	///     the cold side of peltier TEC's) also contained temperature snapshots taken at various incremental tool aquisition
	///     and tip change times. This is used to safeguard against exogenous events relating to the temperature of the Machine
	///     affecting the temperature accuracy of the attached tools
	/// </summary>
	[DataContract]
	public class TemperatureBiasEventArgs : TemperatureEventArgs
	{
		/// <summary>
		/// Temperature snapshot tagged with the tool type and whether the tool was on the robot
		/// arm. Time and value are handled by the base class.
		/// </summary>
		public TemperatureBiasEventArgs(ToolType toolType, bool onRobotArm, DateTime when, float? temperatureCelsius)
            : base(when, temperatureCelsius)
		{
			this.ToolType = toolType;
			this.OnRobotArm = onRobotArm;
		}

		[DataMember]
		public ToolType ToolType { get; private set; }

		[DataMember]
		public bool OnRobotArm { get; private set; }
	}
}
