/*
 * Input edge that triggers an interrupt; 3 means both edges, and 0 disables.
 */
namespace Calbetor.Hardware.MotorController.Devices.HaydonKerk.Commands
{
	public enum IdeaInputInterruptKind
	{
		FallingEdge = 1,
		RisingEdge = 2,
		FallingOrRisingEdge = 3,
		Disabled = 0,
	}
}
