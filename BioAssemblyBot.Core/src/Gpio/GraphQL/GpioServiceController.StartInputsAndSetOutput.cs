/*
 * Runs GPIO service commands for the controller. Start sends a GraphQL start query and checks that
 * the returned id matches the service. Inputs awaits the analog and then the digital reads for one
 * bioreactor and merges their two status results into one. SetOutput returns a failed result
 * without sending anything. Exceptions in Start are logged and turned into a parameterless
 * GpioResult instead of being rethrown.
 */
using System;
using System.Reactive.Linq;
using System.Threading.Tasks;
using BioAssemblyBot.Core.Calibration.Gpio;
using BioAssemblyBot.Core.Gpio.Diagnostic;

namespace BioAssemblyBot.Core.Gpio.GraphQL
{
    public partial class GpioServiceController : IGpioServiceController
    {
        public async Task<GpioResult> Start(GpioService gpioService)
        {
            try
            {
                var result = new GpioResult();

                var response = await gpioService.Client.SendQueryAsync<dynamic>(new global::GraphQL.GraphQLRequest
                {
                    Query = strings.StartQuery
                });

                dynamic jsonMsg = response.Data.assemblybotapiGpioStart;
                var isStarted = jsonMsg.success.value;
                var serviceId = jsonMsg.id.value;

                // A missing id, or one that differs from gpioService.Id, keeps the reported
                // success flag but attaches an initialization message that names the returned id.
                if (string.IsNullOrEmpty(serviceId) || serviceId != gpioService.Id)
                {
                    result = new GpioResult(isStarted, string.Format(strings.UnableToInitialize, serviceId));
                }
                else
                {
                    result = new GpioResult(isStarted, string.Empty);
                }

                return result;
            }
            catch (Exception e)
            {
                Log.Error(string.Format(strings.StartServiceError, e.Data, e.StackTrace, e.Message, e.InnerException, strings.StartQuery));
                return new GpioResult();
            }
        }

        /// <summary>
        /// Will read the digital and analog inputs for a bioreactor
        /// </summary>
        public async Task<Tuple<GpioResult, DiagnosticAnalogInputsChangedEventArgs, DiagnosticDigitalInputsChangedEventArgs>> Inputs(string bio)
        {
            var analogs = await AnalogInputs(bio);

            // The reads run one after the other, and the digital read still happens when the
            // analog read has failed.
            var digitals = await DigitalInputs(bio);

            GpioResult gpioResult = new GpioResult(true, string.Empty);

            // If both reads fail, their two messages are joined on separate lines. If only one
            // fails, that read's result passes through unchanged. If both succeed, the result is
            // success with an empty message.
            if (!analogs.Item1.CommandSuccess && !digitals.Item1.CommandSuccess)
            {
                gpioResult = new GpioResult(false, $"{analogs.Item1.HumanReadableResponse}{Environment.NewLine}{digitals.Item1.HumanReadableResponse}");
            }
            else if (!analogs.Item1.CommandSuccess)
            {
                gpioResult = analogs.Item1;
            }
            else if (!digitals.Item1.CommandSuccess)
            {
                gpioResult = digitals.Item1;
            }

            // The event args from both reads are returned as each read produced them, even when
            // that read failed.
            return new Tuple<GpioResult, DiagnosticAnalogInputsChangedEventArgs, DiagnosticDigitalInputsChangedEventArgs>(gpioResult, analogs.Item2, digitals.Item2);
        }

        public async Task<GpioResult> SetOutput(string bio, int value)
        {
            // Ignores the output hardware and always reports failure, formatting bio and value
            // into the message.
            return new GpioResult(false, string.Format(strings.FailedToSetOutput, bio, value));
        }
    }
}
