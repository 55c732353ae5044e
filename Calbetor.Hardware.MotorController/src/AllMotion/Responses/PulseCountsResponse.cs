/*
 * Encoder pulse counts for up to four axes, with the address and status of the standard reply.
 */
namespace Calbetor.Hardware.MotorController.Devices.AllMotion.Responses
{
	public sealed class PulseCountsResponse : Response
	{
		public EncoderPulseCounts PulseCounts { get; }

		public PulseCountsResponse(Response standardResponse, EncoderPulseCounts pulseCounts)
			: base(standardResponse.Address, standardResponse.Status)
		{
			PulseCounts = pulseCounts;
		}
	}
}
