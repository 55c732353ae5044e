/*
 * Analog readings for one axis, with the address and status of the standard reply parsed from the
 * same frame.
 */
namespace Calbetor.Hardware.MotorController.Devices.AllMotion.Responses
{
	public sealed class AnalogInputsResponse : Response
	{
		public int Axis { get; }

		public int Input1 { get; }

		public int Input2 { get; }

		public AnalogInputsResponse(Response standardResponse, int axis, int input1, int input2)
			: base(standardResponse.Address, standardResponse.Status)
		{
			Axis = axis;
			Input1 = input1;
			Input2 = input2;
		}
	}
}
