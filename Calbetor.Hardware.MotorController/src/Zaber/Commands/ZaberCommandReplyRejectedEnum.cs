/*
 * Reasons a device can give for rejecting a command, with Unknown as the default.
 */
namespace Calbetor.Hardware.MotorController.Devices.Zaber.Commands
{
	public enum ZaberCommandReplyRejectedEnum
	{
		Unknown,
		Again,
		BadAxis,
		BadCommand,
		BadData,
		BadMessageId,
		DeviceOnly,
		Full,
		Lockstep,
		NoAccess,
		Parked,
		StatusBusy
	}
}
