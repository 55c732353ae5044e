/*
 * Exception type for robot failures that carries only a message.
 */
using System;
using System.IO.Ports;

namespace BioAssemblyBot.Core
{
	public class RobotException : Exception
	{
		public RobotException(string message) : base(message) { }
	}
}
