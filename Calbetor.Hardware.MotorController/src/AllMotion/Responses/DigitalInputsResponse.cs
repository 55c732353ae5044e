/*
 * Digital input flags for one axis, with the address and status already parsed from the same
 * reply.
 */
namespace Calbetor.Hardware.MotorController.Devices.AllMotion.Responses
{
	public sealed class DigitalInputsResponse : Response
	{
		public int Axis { get; }

		public DigitalInputs Inputs { get; }

		public DigitalInputsResponse(Response standardResponse, int axis, DigitalInputs inputs)
			: base(standardResponse.Address, standardResponse.Status)
		{
			Axis = axis;
			Inputs = inputs;
		}
	}
}
