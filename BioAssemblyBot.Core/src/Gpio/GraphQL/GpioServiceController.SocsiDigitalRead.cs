/*
 * Reads the digital inputs of one SOCSI device over GraphQL and returns a status paired with the
 * inputs found. It looks up the GPIO service for the address and sends a readInputs query through
 * that service's client. Each returned input is mapped to a DigitalInput, named with the enums
 * that calibration assigns to its channel. A missing service, an exception inside the try block or
 * an unexpected reply shape yields a false GpioResult with empty event args.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using BioAssemblyBot.Core.Calibration.Gpio;
using BioAssemblyBot.Core.Gpio.Diagnostic;
using BioAssemblyBot.Core.Properties;
using GraphQL;
using log4net;

namespace BioAssemblyBot.Core.Gpio.GraphQL
{
    public partial class GpioServiceController : IGpioServiceController
    {
        /// <summary>
        /// SOCSI read digital inputs
        /// </summary>
        /// <param name="addr"></param>
        public async Task<Tuple<GpioResult, DiagnosticDigitalInputsChangedEventArgs>>
            DoSocsiDigitalRead(string addr)
        {
            GpioService targetGpioService = FindGpioServiceByDeviceId(addr);

            // With no matching service, nothing is queried and the caller gets a failure message
            // with no inputs.
            if (targetGpioService == null)
            {
                var eventArgs = new DiagnosticDigitalInputsChangedEventArgs();
                var gpioResult = new GpioResult(false, $"{addr}: {Strings.GpioOperationFailed}");
                return new Tuple<GpioResult, DiagnosticDigitalInputsChangedEventArgs>(gpioResult, eventArgs);
            }

            // Doubled braces become literal GraphQL braces and doubled quotes wrap the address,
            // giving socsi(address: "addr") { readInputs }.
            var socsiQuery = $@"query {{
                      socsi(address: ""{addr}"") {{
                        readInputs
                      }}
                    }}";

            try
            {
                var request = new GraphQLRequest
                {
                    Query = socsiQuery
                };

                // The reply is typed dynamic, so the member accesses below resolve at runtime, and
                // a missing field throws into the catch.
                var graphQuery = await targetGpioService.Client.SendQueryAsync<dynamic>(request);

                // Only a reply holding exactly one readInputs entry is converted; zero or several
                // entries skip to the failure return at the end.
                if (graphQuery.Data.socsi.readInputs.Count == 1)
                {
                    var socsiResults = graphQuery.Data.socsi.readInputs[0].Inputs;
                    var socsiResultCount = socsiResults.Count;

                    var graphQueryResults = new DiagnosticDigitalInputsChangedEventArgs();

                    for (int i = 0; i < socsiResultCount; i++)
                    {
                        dynamic socsiInput = socsiResults[i];

                        int channelNumber = (int)socsiInput.Channel;

                        // This is looked up by the service's Address, while the channel lookup
                        // below passes addr, and it runs once per input.
                        var calibrationGpioService = _calibration.Gpio.GetServiceByAddress(targetGpioService.Address);

                        // The label list keeps only the first item of each calibration tuple, and
                        // Time goes through ToString and DateTime.Parse under the current culture.
                        DiagnosticDigitalInputsChangedEventArgs.DigitalInput input =
                            new DiagnosticDigitalInputsChangedEventArgs.DigitalInput(
                                channelNumber,
                                calibrationGpioService.GetInputDigitalEnumsFromChannelNumber(channelNumber, addr).
                                    Select(x => x.Item1).ToList(),
                                DateTime.Parse(socsiInput.Time.ToString()),
                                false);
                        input.Value = (int)socsiInput.Value;

                        graphQueryResults.Inputs.Add(input);
                    }

                    return new Tuple<GpioResult, DiagnosticDigitalInputsChangedEventArgs>(new GpioResult(true,
                        string.Empty), graphQueryResults);
                }
            }
            catch (Exception e)
            {
                // The full diagnostics, including the query text, go only to the log, while the
                // caller gets the shorter localized message.
                var errorMessage = $"{addr}: Connection Error " + "\n" +
                                   e.Data + " " + "\n" + e.StackTrace + "\n" + e.Message + "\n" + e.InnerException +
                                   "\n" +
                                   "Trying to run command: " + socsiQuery;
                Log.Error(errorMessage);
                var msg =
                    $"{Strings.GpioReadfailed}: {addr}: {Strings.GpioPoppedWarning}";
                return new Tuple<GpioResult, DiagnosticDigitalInputsChangedEventArgs>(new GpioResult(false, msg),
                    new DiagnosticDigitalInputsChangedEventArgs());
            }

            // Reached only when the reply's readInputs count was not one.
            var errorString =
                $"{Strings.GpioReadfailed}: {addr}: {Strings.GpioPoppedWarning}";
            return new Tuple<GpioResult, DiagnosticDigitalInputsChangedEventArgs>(new GpioResult(false, errorString),
                new DiagnosticDigitalInputsChangedEventArgs());
        }
    }
}
