using System.Linq;
using System.Threading.Tasks;

namespace BioAssemblyBot.Core.Physical.Dispenser
{
    public static class DispenserProviderExtensions
    {
        /// <summary>
        /// Stops dispensing on every air line of the dispenser.
        /// </summary>
        public static Task StopAllAsync(this IDispenserProvider dispenser)
        {
            return Task.WhenAll(Enumerable.Range(0, dispenser.AirLineCount).Select(dispenser.StopDispensingAsync));
        }
    }
}
