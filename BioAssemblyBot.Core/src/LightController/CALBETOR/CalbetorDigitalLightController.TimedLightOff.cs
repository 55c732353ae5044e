using System.Threading;

namespace BioAssemblyBot.Core.LightController.CALBETOR
{
    public sealed partial class CalbetorDigitalLightController
    {
        /// <summary>
        /// Waits the exposure time given to LightOn (tenths of a second, as the LX500 exposure
        /// times), then switches the ring light off.
        /// </summary>
        private void TimerWaitAndLightOff(int time)
        {
            Thread.Sleep(time * 100);
            LightsOff();
        }
    }
}
