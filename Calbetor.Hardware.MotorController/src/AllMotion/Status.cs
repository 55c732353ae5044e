/*
 * Decodes one reply status byte. Bit 0x20 sets readiness, the low four bits select the error, and
 * the other bits are ignored.
 */
namespace Calbetor.Hardware.MotorController.Devices.AllMotion
{
	public readonly struct Status
	{
		public bool IsReadyForCommand { get; }

		public bool IsError { get; }

		public Error Error { get; }

		public byte StatusCharacter { get; }

		public Status(byte statusCharacter)
		{
			StatusCharacter = statusCharacter;
			IsReadyForCommand = (statusCharacter & 0x20) != 0;
			// Example: 0x69 has bit 0x20 set and low nibble 9, giving ready with Error.Stall.
			byte b = (byte)(statusCharacter & 0xF);
			if (b == 0)
			{
				IsError = false;
				Error = Error.None;
				return;
			}
			IsError = true;
			switch (b)
			{
				case 1:
					Error = Error.Initialization;
					break;
				case 2:
					Error = Error.BadCommand;
					break;
				case 3:
					Error = Error.BadOperand;
					break;
				case 5:
					Error = Error.Communication;
					break;
				case 7:
					Error = Error.NotInitialized;
					break;
				case 9:
					Error = Error.Stall;
					break;
				case 11:
					Error = Error.MovementNotAllowed;
					break;
				case 15:
					Error = Error.Busy;
					break;
				// Nonzero nibbles without a case, such as 4 or 12, still set IsError but report
				// Unknown.
				default:
					Error = Error.Unknown;
					break;
			}
		}
	}
}
