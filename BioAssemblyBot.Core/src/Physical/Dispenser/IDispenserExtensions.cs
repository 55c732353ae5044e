/*
 * Extension methods that apply one per-line dispenser operation to every air line, indexed 0 to
 * AirLineCount minus 1, awaiting each call before starting the next so lines are handled in order,
 * never concurrently.
 */
using System.Linq;
using System.Threading.Tasks;

namespace BioAssemblyBot.Core.Physical.Dispenser
{
    public static class IDispenserExtensions
    {
        public static async Task DispenseAllAsync(this IDispenserProvider dispenser)
        {
            foreach (var i in Enumerable.Range(0, dispenser.AirLineCount ))
                await dispenser.DispenseAsync(i);
        }

        public static async Task StopAllAsync(this IDispenserProvider dispenser)
        {
            foreach (var i in Enumerable.Range(0, dispenser.AirLineCount))
                await dispenser.StopDispensingAsync(i);
        }

        /// <summary>
        /// The same pressure value goes to every line, passed before the line index.
        /// </summary>
        public static async Task SetAllPressureAsync(this IDispenserProvider dispenser, double pressure)
        {
            foreach (var i in Enumerable.Range(0, dispenser.AirLineCount))
                await dispenser.SetPressureAsync(pressure, i);
        }
    }
}
