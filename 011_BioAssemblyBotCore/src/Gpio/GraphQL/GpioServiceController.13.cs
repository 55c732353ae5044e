namespace BioAssemblyBot.Core.Gpio.GraphQL
{
    public partial class GpioServiceController : IGpioServiceController
    {
    }
}
