/*
 * Interrupt setup for an input: edge kind, destination and priority.
 */
namespace Calbetor.Hardware.MotorController.Devices.HaydonKerk.Commands
{
	public struct IdeaInputInterrupt
	{
		public IdeaInputInterruptKind Kind;
		public int Destination;
		public byte Priority;
	}
}
