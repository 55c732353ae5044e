/*
 * Reads and sets analog channels on a GPIO service over GraphQL. ReadAnalogInputsById finds the
 * service by id, builds a query from resource fragments, and sends it through the service's
 * client. It turns the dynamic response into a diagnostic event-args object, one entry per channel
 * with its enum, timestamp and voltage. SetAnalogOutput sends a mutation and treats any reported
 * payload error as failure. Neither method lets an exception escape: each logs the exception and
 * the query, then returns a GpioResult with a success flag and a message.
 */
using System;
using System.Threading.Tasks;
using BioAssemblyBot.Tools.Pipette;
using System.Linq.Expressions;
using GraphQL;
using BioAssemblyBot.Core.Calibration.Gpio;
using BioAssemblyBot.Core.Gpio.Diagnostic;

namespace BioAssemblyBot.Core.Gpio.GraphQL
{
    public partial class GpioServiceController : IGpioServiceController
    {
        /// <summary>
        /// Every path returns a tuple; when the result is a failure, the second item is a new,
        /// empty-constructed event-args object rather than null.
        /// </summary>
        public async Task<Tuple<GpioResult, DiagnosticAnalogOutputsChangedEventArgs>> ReadAnalogInputsById(string gpioServiceId)
        {
            GpioService gpioService = GetGpioService(gpioServiceId);
            if (gpioService == null)
            {
                return new Tuple<GpioResult, DiagnosticAnalogOutputsChangedEventArgs>(new GpioResult(false, gpioServiceId + Resources.GpioServiceNotFoundId), new DiagnosticAnalogOutputsChangedEventArgs());
            }

            // The service id goes between the resource prefix and a closing quote and parenthesis,
            // followed by the rest of the query text.
            string query = Resources.graphQLGpioServicePrefixId + gpioServiceId + @""")" +
                Resources.GetAnalogInputsQueryNoPrefix;
            try
            {
                GraphQLResponse<dynamic> gpioResponse = await gpioService.Client.SendQueryAsync<dynamic>(new GraphQLRequest { Query = query });
                var outputs = gpioResponse.Data["controller"]["analogInputs"];
                // Only a response with exactly one analogInputs entry is used; zero or several
                // entries fall through to the "none found" result at the end.
                if (outputs.Count == 1)
                {
                    var analogOutputs = outputs[0]["outputs"];
                    // The dynamic count is cast so the loop bound is a plain int.
                    int outputsCount = (int)analogOutputs.Count;
                    var outputChanged = new DiagnosticAnalogOutputsChangedEventArgs();
                    for (int i = 0; i < outputsCount; i++)
                    {
                        var output = analogOutputs[i];
                        int channelNum = (int)output["channel"];
                        // The calibration-side service is looked up by the live service's address,
                        // and it maps each channel number to its enum value.
                        BioAssemblyBot.Core.Calibration.Gpio.GpioService updatedService = device.Gpio.GetServiceByAddress(gpioService.Address);
                        DiagnosticAnalogOutputsChangedEventArgs.AnalogOutput updatedOutput = new DiagnosticAnalogOutputsChangedEventArgs.AnalogOutput(
                            channelNum, updatedService.GetOutputAnalogEnumFromChannelNumber(channelNum), DateTime.Parse(output["timestamp"].ToString()));
                        updatedOutput.Value = output["voltage"];
                        outputChanged.Outputs.Add(updatedOutput);
                    }

                    return new Tuple<GpioResult, DiagnosticAnalogOutputsChangedEventArgs>(new GpioResult(true, string.Empty), outputChanged);
                }
            }
            catch (Exception excep)
            {
                // The full exception details and the query go only to the log; the caller gets a
                // short message with the service id.
                string consoleString = string.Format(Resources.GpioHandlerException,
                    gpioServiceId,
                    excep.Data,
                    excep.StackTrace,
                    excep.Message,
                    excep.InnerException,
                    query);
                log.Error(consoleString);
                return new Tuple<GpioResult, DiagnosticAnalogOutputsChangedEventArgs>(new GpioResult(false, Resources.GpioHandlerException + gpioServiceId + @","), new DiagnosticAnalogOutputsChangedEventArgs()); ;
            }
            // Reached when the response held no analogInputs entry or more than one.
            return new Tuple<GpioResult, DiagnosticAnalogOutputsChangedEventArgs>(new GpioResult(false, Resources.GpioAnalogInputsNoneFound + gpioServiceId + Resources.ParamterClosing), new DiagnosticAnalogOutputsChangedEventArgs());
        }

        public async Task<GpioResult> SetAnalogOutput(GpioService gpioService)
        {
            if (gpioService == null)
            {
                return new GpioResult(false, Resources.GpioServiceNotFound);
            }
            string query = "mutation MyMutation { controller gpios(id: \"" + gpioService.Id + Resources.GraphQlSetAnalogOutputMutation;
            try
            {
                GraphQLResponse<dynamic> gpioResponse = await gpioService.Client.SendQueryAsync<dynamic>(new GraphQLRequest { Query = query });
                // A missing key anywhere along this path throws and is handled by the catch.
                var payloadErrors = gpioResponse.Data["controller"]["gpios"]["analogOutputs"]["payload"]["errors"];
                var payloadErrorsCount = payloadErrors.Count;
                // One or more payload errors counts as failure; an empty error list falls through
                // to the success result.
                if (payloadErrorsCount >= 1)
                {
                    return new GpioResult(false, Resources.GpioDidNotSetAnalogValue + gpioService.Id + ",");
                }
            }
            catch (Exception excep)
            {
                string errorString = string.Format(Resources.GpioHandlerException,
                    gpioService.Id,
                    excep.Data,
                    excep.StackTrace,
                    excep.Message,
                    excep.InnerException,
                    query);
                Console.WriteLine(errorString);
                log.Error(errorString);
                return new GpioResult(false, Resources.GpioDidNotSetAnalogValue + gpioService.Id + ",");
            }
            return new GpioResult(true, string.Empty);
        }
    }
}
