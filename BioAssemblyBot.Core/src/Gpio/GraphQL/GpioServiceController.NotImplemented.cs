/*
 * Part of the GPIO controller in which the three methods complete at once, without calling the
 * GraphQL service, and return a GpioResult flagged false with a fixed message.
 */
using BioAssemblyBot.Core.Gpio.Diagnostic;
using GraphQL;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace BioAssemblyBot.Core.Gpio.GraphQL
{
    /// <summary>
    /// Provides control for a GPIO microservice over its GraphQL API.
    /// </summary>
    public partial class GpioServiceController : IGpioServiceController
    {
        #region Methods

        public async Task<Tuple<GpioResult, DiagnosticDigitalPwmsChangedEventArgs>> GetDiagnosticDigitalPwmsChangedAsync()
        {
            // The event-args slot is null, so callers must check the result flag before reading
            // Item2.
            return new Tuple<GpioResult, DiagnosticDigitalPwmsChangedEventArgs>(new GpioResult(false, $"This functionality isn't implemented."), null);
        }

        public async Task<GpioResult> SetAnalogOutputAsync(string outputName, float value)
        {
            // The message ends with the requested output name and value, so logs show which
            // request got this answer.
            return new GpioResult(false, $"This functionality isn't implemented. {outputName} {value}");
        }

        public async Task<GpioResult> SetDigitalOutputAsync(string outputName, bool value)
        {
            // The bool appears in the message as True or False.
            return new GpioResult(false, $"This functionality isn't implemented. {outputName} {value}");
        }

        #endregion
    }
}
