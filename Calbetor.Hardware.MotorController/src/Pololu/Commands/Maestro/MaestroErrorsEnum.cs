/*
 * Gives each error bit a named flag, with an engineering text and a user text held in its
 * MaestroErrorFlag attribute. Because the enum is marked Flags, one error word can set several
 * members at once. For example, a word of 9 (bits 0 and 3) reads as SerialSignalError |
 * SerialCRCError, a value that matches no single member and so has no one attribute of its own.
 */
using System;
using Calbetor.Hardware.MotorController.Devices.Maestro.Commands;

namespace Calbetor.Hardware.MotorController.Devices.Pololu.Commands.Maestro
{
	/// <summary>
	/// Each member carries an engineering text and a user-facing text in its attribute. The values
	/// are the bits of the error word the device returns, so NoError is 0.
	/// </summary>
	[Flags]
	public enum MaestroErrorsEnum
	{
		/// <summary>
		/// NoError has no bit of its own, so it is the value only when no bit is set. A test such
		/// as HasFlag(NoError) is true for every value, since any value contains zero.
		/// </summary>
		[MaestroErrorFlag(SpecificErrorDetails = "No errors found on this Maestro device.",
			HumanReadableErrorDetails = "No errors found on this Maestro device.")]
		NoError = 0,
		/// <summary>
		/// Only the engineering text names the likely cause. The user text stays generic.
		/// </summary>
		[MaestroErrorFlag(SpecificErrorDetails = "Serial communication error; stop bit not detected in expected place.  Baud rate different between host and Maestro?",
			HumanReadableErrorDetails = "Motor has halted communication; please contact Technical Support.")]
		SerialSignalError = 1 << 0,
		/// <summary>
		/// SerialOverrunError and SerialBufferFull share one user text, so only the engineering
		/// text tells the two apart.
		/// </summary>
		[MaestroErrorFlag(SpecificErrorDetails = "Serial communication error; UART internal buffer filled.",
			HumanReadableErrorDetails = "Motor has overrun communication; please contact Technical Support.")]
		SerialOverrunError = 1 << 1,
		[MaestroErrorFlag(SpecificErrorDetails = "Serial communication error; RX buffer full.  Bytes arrived faster than the Maestro could process them?",
			HumanReadableErrorDetails = "Motor has overrun communication; please contact Technical Support.")]
		SerialBufferFull = 1 << 2,
		[MaestroErrorFlag(SpecificErrorDetails = "Serial communication error; CRC incorrect.  Too much noise in signal between Maestro and host?",
			HumanReadableErrorDetails = "Motor ignored most recent command; please contact Technical Support.")]
		SerialCRCError = 1 << 3,
		[MaestroErrorFlag(SpecificErrorDetails = "Serial communication error; command incorrect.  Bug in command formatting?",
			HumanReadableErrorDetails = "Motor ignored unrecognized command; please contact Technical Support.")]
		SerialProtocolError = 1 << 4,
		/// <summary>
		/// Bit 5 is the last serial error. Bits 6 to 8 below are script errors.
		/// </summary>
		[MaestroErrorFlag(SpecificErrorDetails = "Serial communication error; serial timeout occurred.  Delays too short?  Dead motor?",
			HumanReadableErrorDetails = "Motor was unable to complete command in time; please contact Technical Support.")]
		SerialTimeout = 1 << 5,
		/// <summary>
		/// ScriptStackError repeats the call stack wording that ScriptCallStackError also uses.
		/// </summary>
		[MaestroErrorFlag(SpecificErrorDetails = "Script error; call stack over/underflow.  Error in script on Pololu device?",
			HumanReadableErrorDetails = "Motor was unable to complete script sequence; please contact Technical Support.")]
		ScriptStackError = 1 << 6,
		[MaestroErrorFlag(SpecificErrorDetails = "Script error; call stack over/underflow.  Script too complex?  Underflow due to Restart Script At Subroutine?",
			HumanReadableErrorDetails = "Motor was unable to complete complex script sequence; please contact Technical Support.")]
		ScriptCallStackError = 1 << 7,
		/// <summary>
		/// Bit 8 is the highest member, so all members together span 0x1FF (511). Any bit above
		/// that has no name here.
		/// </summary>
		[MaestroErrorFlag(SpecificErrorDetails = "Script error; program counter out of bounds.  Script not terminated by quit/return or infinite loop?",
			HumanReadableErrorDetails = "Motor was unable to exit script sequence properly; please contact Technical Support.")]
		ScriptProgramCounterError = 1 << 8
	}
}
