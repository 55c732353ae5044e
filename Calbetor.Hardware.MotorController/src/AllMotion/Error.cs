/*
 * Error kinds decoded from a reply status byte; Unknown is the default value.
 */
namespace Calbetor.Hardware.MotorController.Devices.AllMotion
{
	public enum Error
	{
		Unknown,
		Disconnected,
		None,
		Initialization,
		BadCommand,
		BadOperand,
		Communication,
		NotInitialized,
		Stall,
		MovementNotAllowed,
		Busy
	}
}
