using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using log4net;
using GraphQL;
using GraphQL.Client.Serializer.Newtonsoft;
using Newtonsoft.Json.Linq;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Gpio.Diagnostic;
using System.Diagnostics;

namespace BioAssemblyBot.Core.Gpio.GraphQL
{
    /// <summary>
    /// Holds all of the gpio diagnostic actions in one place 
    /// </summary>
    public partial class GpioServiceController : IGpioServiceController
    {
        public async Task<Tuple<GpioResult, DiagnosticAnalogInputsChangedEventArgs>> GetInputAnalogValuesAsync(string gpioServiceName)
        {
            var service = FindGpioServiceByDeviceId(gpioServiceName);

            if (service is null)
            {
                return new Tuple<GpioResult, DiagnosticAnalogInputsChangedEventArgs>(
                    new GpioResult(false,
                    $"{gpioServiceName} not set up correctly.\nPlease connect to GPIO in settings and try again."),
                    new DiagnosticAnalogInputsChangedEventArgs());
            }

            var query = $"query {{ getInputPointState (id: \"{gpioServiceName}\") }}";

            try
            {
                var response = await service.Client.SendQueryAsync<object>(new GraphQLRequest { Query = query });

                if (((dynamic)response.Data).getInputPointState.results.Count == 1)
                {
                    var inputs = ((dynamic)response.Data).getInputPointState.results[0].inputs;
                    var count = inputs.Count;

                    var args = new DiagnosticAnalogInputsChangedEventArgs();

                    for (int index = 0; index < count; index++)
                    {
                        var input = inputs[index];
                        var channel = (int)input.channel;

                        // Get the corresponding service associated with this address
                        var service2 = _calibration.Gpio.GetServiceByAddress(service.Address);

                        // get all inputs with the same channel number
                        var analogInput = new DiagnosticAnalogInputsChangedEventArgs.AnalogInput(
                            channel,
                            service2.GetInputAnalogEnumsFromChannelNumber(channel),
                            DateTime.Parse(input.timestamp.ToString()))
                        {
                            Value = input.value
                        };

                        args.Inputs.Add(analogInput);
                    }

                    return new Tuple<GpioResult, DiagnosticAnalogInputsChangedEventArgs>(
                        new GpioResult(true, string.Empty),
                        args);
                }
                else
                {
                    return new Tuple<GpioResult, DiagnosticAnalogInputsChangedEventArgs>(
                        new GpioResult(false,
                        $"Could not communicate with GPIO {gpioServiceName}"),
                        new DiagnosticAnalogInputsChangedEventArgs());
                }
            }
            catch (System.Exception e)
            {
                var message =
                    $"[GPIO Error] gpio queried was {gpioServiceName}\ne.Data\n{e.Data}\ne.StackTrace\n{e.StackTrace}\ne.Message\n{e.Message}\ne.InnerEx\n{e.InnerException}\nquery\n{query}\n";
                Log.Error(message);
                return new Tuple<GpioResult, DiagnosticAnalogInputsChangedEventArgs>(new GpioResult(false, $"Timed out while reading {gpioServiceName}"), new DiagnosticAnalogInputsChangedEventArgs());
            }
        }
    }
}
