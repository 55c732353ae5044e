
/*
 * Holds a public GpioManager field that its empty constructor never assigns.
 */
namespace BioAssemblyBot.Core.Gpio.GraphQL
{
    public class Test
    {
        public GpioManager gpioManager;

        public Test()
        {
        }
    }
}
