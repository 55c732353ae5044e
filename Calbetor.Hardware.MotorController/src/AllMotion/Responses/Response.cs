/*
 * Address and decoded status shared by every parsed reply; read-only after construction.
 */
namespace Calbetor.Hardware.MotorController.Devices.AllMotion.Responses
{
	public class Response
	{
		public int Address { get; }

		public Status Status { get; }

		public Response(int address, Status status)
		{
			Address = address;
			this.Status = status;
		}
	}
}
