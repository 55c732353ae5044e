/*
 * Commanded positions for a device's axes, with the standard reply's address and status.
 */
namespace Calbetor.Hardware.MotorController.Devices.AllMotion.Responses
{
	public sealed class PositionsResponse : Response
	{
		public CommandedPositions Positions { get; }

		public PositionsResponse(Response standardResponse, CommandedPositions positions)
			: base(standardResponse.Address, standardResponse.Status)
		{
			Positions = positions;
		}
	}
}
