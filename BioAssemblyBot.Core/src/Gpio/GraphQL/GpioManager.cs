/*
 * Exposes one public mutable flag, which the empty constructor leaves false.
 */
using GraphQL.Client.Http;

namespace BioAssemblyBot.Core.Gpio.GraphQL
{
    public class GpioManager
    {
        public bool setDigitalOutput;
        public GpioManager()
        {

        }
    }
}
