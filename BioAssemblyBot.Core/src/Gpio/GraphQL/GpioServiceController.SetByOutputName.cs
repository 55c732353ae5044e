using System;
using System.Linq;
using System.Threading.Tasks;

using BioAssemblyBot.Core.Calibration.Gpio;

using BioAssemblyBot.Core.Gpio.Diagnostic;

using GraphQL;
using GraphQL.Client;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace BioAssemblyBot.Core.Gpio.GraphQL
{
    public partial class GpioServiceController : IGpioServiceController
    {
        /// <summary>
        /// Sends a Set mutation to the service owning the named output and returns its boolean
        /// result; errors become an unsuccessful GpioResult instead of an exception.
        /// </summary>
        public async Task<GpioResult> SetAsync(string doutName, int? channel, int value)
        {
            // Unknown names return before any query is built or any service is contacted.
            if (GetOutput(doutName) == null)
            {
                return new GpioResult(false, doutName + ", is not configured on the GPIO board.");
            }

            // A null channel is sent as a null literal in the mutation text.
            var query = "mutation {Set(doutName: " + doutName + ", channel: " + (channel?.ToString() ?? "null") + ", value: " + value + "){result}}";
            try
            {
                GraphQLRequest request = new GraphQLRequest { Query = query };
                // The owning service is found by the output's device identifier.
                GraphQLResponse<dynamic> response = await FindGpioServiceByDeviceId(GetOutput(doutName).DeviceIdentifier).Client.SendQueryAsync<dynamic>(request);
                // A missing or non-boolean result field throws and lands in the catch below.
                var r = (bool)response.Data.Set.result;
                return new GpioResult(r, string.Empty);
            }
            catch (Exception e)
            {
                Log.Error($"D-OUT {doutName} value {value}: {e.Data}:{e.StackTrace}:{e.Message}:{e.InnerException}:{query}");
                // Only the log gets the exception details; callers see just the name and value.
                return new GpioResult(false, $"D-OUT {doutName} return value: {value}");
            }
        }

        /// <summary>
        /// The digital output a GPIO service has configured under this enum name, or null.
        /// </summary>
        private OutputDigitalChannel GetOutput(string doutName)
        {
            // Matches the enum's string form across every service's outputs; if two share a name,
            // the first match wins.
            return _calibration.Gpio.GpioServices
                .SelectMany(gpioService => gpioService.OutputDigitalChannels)
                .FirstOrDefault(output => output.OutputDigitalEnum.ToString() == doutName);
        }
    }
}
