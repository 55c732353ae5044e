/*
 * Decides whether the calibration data assigns any of the 48 universal bay digital outputs, 24
 * cooling signals and 24 heating signals, by looking each one up with OutputDigital. A null result
 * is taken to mean the signal is absent, and any non-null result ends the search with true.
 * Lookups go first to every GPIO service in _calibrationValues.Gpio, then to
 * _calibrationValues.Channels. The method only reads that shared field and changes no state. It
 * returns false only when every lookup in both sources comes back null.
 */
using BioAssemblyBot.Core.Calibration.Gpio;
using log4net;
using Newtonsoft.Json.Linq;
using System.ServiceModel;

namespace BioAssemblyBot.Core.Physical {
    public sealed partial class PhysicalProvider : IPhysicalProvider
    {
        #region Functions
        /// <summary>
        /// Checks whether any of the universal bay cooling or heating digital outputs is assigned.
        /// The GPIO services are checked first. If none of them has such an output, the direct channel outputs are tested.
        /// </summary>
        /// <returns>true if at least one universal bay cooling or heating output is assigned</returns>
        private bool GetUniversalBayOutputDigitalChannels() {
            // Services are visited in the order the collection yields them. The first service with
            // any assigned cooling or heating signal decides the result, so later services and the
            // direct channels are never queried. With an empty collection the loop body never
            // runs, and control goes straight to the channel checks below.
            foreach (var gpioServices in _calibrationValues.Gpio.GpioServices) {
                // Because && short-circuits, the chain stops at the first non-null lookup. For
                // example, if cooling signal 3 is assigned, only signals 1 to 3 are queried. The
                // condition is then false, which skips the heating block and reaches return true.
                // Every call passes false as the second argument. Each signal is named explicitly,
                // so a new cooling signal has to be added here and to the matching chain for the
                // direct channels.
                if (gpioServices.OutputDigital(OutputDigitalEnum.UniversalBayCoolingSignal1, false) is null
                 && gpioServices.OutputDigital(OutputDigitalEnum.UniversalBayCoolingSignal2, false) is null
                 && gpioServices.OutputDigital(OutputDigitalEnum.UniversalBayCoolingSignal3, false) is null
                 && gpioServices.OutputDigital(OutputDigitalEnum.UniversalBayCoolingSignal4, false) is null
                 && gpioServices.OutputDigital(OutputDigitalEnum.UniversalBayCoolingSignal5, false) is null
                 && gpioServices.OutputDigital(OutputDigitalEnum.UniversalBayCoolingSignal6, false) is null
                 && gpioServices.OutputDigital(OutputDigitalEnum.UniversalBayCoolingSignal7, false) is null
                 && gpioServices.OutputDigital(OutputDigitalEnum.UniversalBayCoolingSignal8, false) is null
                 && gpioServices.OutputDigital(OutputDigitalEnum.UniversalBayCoolingSignal9, false) is null
                 && gpioServices.OutputDigital(OutputDigitalEnum.UniversalBayCoolingSignal10, false) is null
                 && gpioServices.OutputDigital(OutputDigitalEnum.UniversalBayCoolingSignal11, false) is null
                 && gpioServices.OutputDigital(OutputDigitalEnum.UniversalBayCoolingSignal12, false) is null
                 && gpioServices.OutputDigital(OutputDigitalEnum.UniversalBayCoolingSignal13, false) is null
                 && gpioServices.OutputDigital(OutputDigitalEnum.UniversalBayCoolingSignal14, false) is null
                 && gpioServices.OutputDigital(OutputDigitalEnum.UniversalBayCoolingSignal15, false) is null
                 && gpioServices.OutputDigital(OutputDigitalEnum.UniversalBayCoolingSignal16, false) is null
                 && gpioServices.OutputDigital(OutputDigitalEnum.UniversalBayCoolingSignal17, false) is null
                 && gpioServices.OutputDigital(OutputDigitalEnum.UniversalBayCoolingSignal18, false) is null
                 && gpioServices.OutputDigital(OutputDigitalEnum.UniversalBayCoolingSignal19, false) is null
                 && gpioServices.OutputDigital(OutputDigitalEnum.UniversalBayCoolingSignal20, false) is null
                 && gpioServices.OutputDigital(OutputDigitalEnum.UniversalBayCoolingSignal21, false) is null
                 && gpioServices.OutputDigital(OutputDigitalEnum.UniversalBayCoolingSignal22, false) is null
                 && gpioServices.OutputDigital(OutputDigitalEnum.UniversalBayCoolingSignal23, false) is null
                 && gpioServices.OutputDigital(OutputDigitalEnum.UniversalBayCoolingSignal24, false) is null) {
                    // Reached only when all 24 cooling lookups on this service returned null. The
                    // heating chain mirrors the cooling chain. A service with no cooling output
                    // but heating signal 12 assigned stops after 12 calls here, fails the
                    // condition and also falls through to return true. A service costs at most 48
                    // lookups, and all 48 are made only when it has neither kind of output.
                    if (gpioServices.OutputDigital(OutputDigitalEnum.UniversalBayHeatingSignal1, false) is null
                     && gpioServices.OutputDigital(OutputDigitalEnum.UniversalBayHeatingSignal2, false) is null
                     && gpioServices.OutputDigital(OutputDigitalEnum.UniversalBayHeatingSignal3, false) is null
                     && gpioServices.OutputDigital(OutputDigitalEnum.UniversalBayHeatingSignal4, false) is null
                     && gpioServices.OutputDigital(OutputDigitalEnum.UniversalBayHeatingSignal5, false) is null
                     && gpioServices.OutputDigital(OutputDigitalEnum.UniversalBayHeatingSignal6, false) is null
                     && gpioServices.OutputDigital(OutputDigitalEnum.UniversalBayHeatingSignal7, false) is null
                     && gpioServices.OutputDigital(OutputDigitalEnum.UniversalBayHeatingSignal8, false) is null
                     && gpioServices.OutputDigital(OutputDigitalEnum.UniversalBayHeatingSignal9, false) is null
                     && gpioServices.OutputDigital(OutputDigitalEnum.UniversalBayHeatingSignal10, false) is null
                     && gpioServices.OutputDigital(OutputDigitalEnum.UniversalBayHeatingSignal11, false) is null
                     && gpioServices.OutputDigital(OutputDigitalEnum.UniversalBayHeatingSignal12, false) is null
                     && gpioServices.OutputDigital(OutputDigitalEnum.UniversalBayHeatingSignal13, false) is null
                     && gpioServices.OutputDigital(OutputDigitalEnum.UniversalBayHeatingSignal14, false) is null
                     && gpioServices.OutputDigital(OutputDigitalEnum.UniversalBayHeatingSignal15, false) is null
                     && gpioServices.OutputDigital(OutputDigitalEnum.UniversalBayHeatingSignal16, false) is null
                     && gpioServices.OutputDigital(OutputDigitalEnum.UniversalBayHeatingSignal17, false) is null
                     && gpioServices.OutputDigital(OutputDigitalEnum.UniversalBayHeatingSignal18, false) is null
                     && gpioServices.OutputDigital(OutputDigitalEnum.UniversalBayHeatingSignal19, false) is null
                     && gpioServices.OutputDigital(OutputDigitalEnum.UniversalBayHeatingSignal20, false) is null
                     && gpioServices.OutputDigital(OutputDigitalEnum.UniversalBayHeatingSignal21, false) is null
                     && gpioServices.OutputDigital(OutputDigitalEnum.UniversalBayHeatingSignal22, false) is null
                     && gpioServices.OutputDigital(OutputDigitalEnum.UniversalBayHeatingSignal23, false) is null
                     && gpioServices.OutputDigital(OutputDigitalEnum.UniversalBayHeatingSignal24, false) is null) {
                        // Only a service with all 48 lookups null gets here. Moving on instead of
                        // returning false lets a later service, or the direct channels after the
                        // loop, still supply an output. Example: with two services, where the
                        // first has nothing and the second has heating signal 5, the first takes
                        // 48 calls and continues. The second takes 24 cooling calls plus 5 heating
                        // calls and returns true.
                        continue;
                    }
                }
                // Shared exit for both non-null cases of the current service. Either some cooling
                // signal was found, which skips the heating block entirely, or every cooling
                // signal was null but some heating signal was found.
                return true;
            }

            //Alternative for universal bay direct channel outputs
            if (_calibrationValues.Channels.OutputDigital(OutputDigitalEnum.UniversalBayCoolingSignal1, false) is null
             && _calibrationValues.Channels.OutputDigital(OutputDigitalEnum.UniversalBayCoolingSignal2, false) is null
             && _calibrationValues.Channels.OutputDigital(OutputDigitalEnum.UniversalBayCoolingSignal3, false) is null
             && _calibrationValues.Channels.OutputDigital(OutputDigitalEnum.UniversalBayCoolingSignal4, false) is null
             && _calibrationValues.Channels.OutputDigital(OutputDigitalEnum.UniversalBayCoolingSignal5, false) is null
             && _calibrationValues.Channels.OutputDigital(OutputDigitalEnum.UniversalBayCoolingSignal6, false) is null
             && _calibrationValues.Channels.OutputDigital(OutputDigitalEnum.UniversalBayCoolingSignal7, false) is null
             && _calibrationValues.Channels.OutputDigital(OutputDigitalEnum.UniversalBayCoolingSignal8, false) is null
             && _calibrationValues.Channels.OutputDigital(OutputDigitalEnum.UniversalBayCoolingSignal9, false) is null
             && _calibrationValues.Channels.OutputDigital(OutputDigitalEnum.UniversalBayCoolingSignal10, false) is null
             && _calibrationValues.Channels.OutputDigital(OutputDigitalEnum.UniversalBayCoolingSignal11, false) is null
             && _calibrationValues.Channels.OutputDigital(OutputDigitalEnum.UniversalBayCoolingSignal12, false) is null
             && _calibrationValues.Channels.OutputDigital(OutputDigitalEnum.UniversalBayCoolingSignal13, false) is null
             && _calibrationValues.Channels.OutputDigital(OutputDigitalEnum.UniversalBayCoolingSignal14, false) is null
             && _calibrationValues.Channels.OutputDigital(OutputDigitalEnum.UniversalBayCoolingSignal15, false) is null
             && _calibrationValues.Channels.OutputDigital(OutputDigitalEnum.UniversalBayCoolingSignal16, false) is null
             && _calibrationValues.Channels.OutputDigital(OutputDigitalEnum.UniversalBayCoolingSignal17, false) is null
             && _calibrationValues.Channels.OutputDigital(OutputDigitalEnum.UniversalBayCoolingSignal18, false) is null
             && _calibrationValues.Channels.OutputDigital(OutputDigitalEnum.UniversalBayCoolingSignal19, false) is null
             && _calibrationValues.Channels.OutputDigital(OutputDigitalEnum.UniversalBayCoolingSignal20, false) is null
             && _calibrationValues.Channels.OutputDigital(OutputDigitalEnum.UniversalBayCoolingSignal21, false) is null
             && _calibrationValues.Channels.OutputDigital(OutputDigitalEnum.UniversalBayCoolingSignal22, false) is null
             && _calibrationValues.Channels.OutputDigital(OutputDigitalEnum.UniversalBayCoolingSignal23, false) is null
             && _calibrationValues.Channels.OutputDigital(OutputDigitalEnum.UniversalBayCoolingSignal24, false) is null) {
                // Reached only after no GPIO service reported any output, including when the GPIO
                // collection was empty, and after the channel table returned null for all 24
                // cooling signals. As with the services, the first non-null heating lookup fails
                // this condition and leads to the return true at the end.
                if (_calibrationValues.Channels.OutputDigital(OutputDigitalEnum.UniversalBayHeatingSignal1, false) is null
                 && _calibrationValues.Channels.OutputDigital(OutputDigitalEnum.UniversalBayHeatingSignal2, false) is null
                 && _calibrationValues.Channels.OutputDigital(OutputDigitalEnum.UniversalBayHeatingSignal3, false) is null
                 && _calibrationValues.Channels.OutputDigital(OutputDigitalEnum.UniversalBayHeatingSignal4, false) is null
                 && _calibrationValues.Channels.OutputDigital(OutputDigitalEnum.UniversalBayHeatingSignal5, false) is null
                 && _calibrationValues.Channels.OutputDigital(OutputDigitalEnum.UniversalBayHeatingSignal6, false) is null
                 && _calibrationValues.Channels.OutputDigital(OutputDigitalEnum.UniversalBayHeatingSignal7, false) is null
                 && _calibrationValues.Channels.OutputDigital(OutputDigitalEnum.UniversalBayHeatingSignal8, false) is null
                 && _calibrationValues.Channels.OutputDigital(OutputDigitalEnum.UniversalBayHeatingSignal9, false) is null
                 && _calibrationValues.Channels.OutputDigital(OutputDigitalEnum.UniversalBayHeatingSignal10, false) is null
                 && _calibrationValues.Channels.OutputDigital(OutputDigitalEnum.UniversalBayHeatingSignal11, false) is null
                 && _calibrationValues.Channels.OutputDigital(OutputDigitalEnum.UniversalBayHeatingSignal12, false) is null
                 && _calibrationValues.Channels.OutputDigital(OutputDigitalEnum.UniversalBayHeatingSignal13, false) is null
                 && _calibrationValues.Channels.OutputDigital(OutputDigitalEnum.UniversalBayHeatingSignal14, false) is null
                 && _calibrationValues.Channels.OutputDigital(OutputDigitalEnum.UniversalBayHeatingSignal15, false) is null
                 && _calibrationValues.Channels.OutputDigital(OutputDigitalEnum.UniversalBayHeatingSignal16, false) is null
                 && _calibrationValues.Channels.OutputDigital(OutputDigitalEnum.UniversalBayHeatingSignal17, false) is null
                 && _calibrationValues.Channels.OutputDigital(OutputDigitalEnum.UniversalBayHeatingSignal18, false) is null
                 && _calibrationValues.Channels.OutputDigital(OutputDigitalEnum.UniversalBayHeatingSignal19, false) is null
                 && _calibrationValues.Channels.OutputDigital(OutputDigitalEnum.UniversalBayHeatingSignal20, false) is null
                 && _calibrationValues.Channels.OutputDigital(OutputDigitalEnum.UniversalBayHeatingSignal21, false) is null
                 && _calibrationValues.Channels.OutputDigital(OutputDigitalEnum.UniversalBayHeatingSignal22, false) is null
                 && _calibrationValues.Channels.OutputDigital(OutputDigitalEnum.UniversalBayHeatingSignal23, false) is null
                 && _calibrationValues.Channels.OutputDigital(OutputDigitalEnum.UniversalBayHeatingSignal24, false) is null) {
                    // The single false path: no GPIO service and no direct channel has any of the
                    // 24 cooling or 24 heating signals. Up to 48 lookups per service plus 48 on
                    // the channel table all returned null.
                    return false;
                }
            }
            // Reached when the channel table has at least one cooling signal, or no cooling signal
            // but at least one heating signal. One assigned output from either group is enough for
            // true.
            return true;
        }

        #endregion
    }
}
