/*
 * Sends pump start and stop commands to the tissue gripper service over HTTP, resolving both
 * endpoint addresses once from a base URI. Start posts a JSON request and stop issues a GET;
 * either one throws when the service answers with a non-success status.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Calbetor.Hardware.TissueGripper.Core.Models.Requests;
using Calbetor.Hardware.TissueGripper.Core.Models;
using log4net;

namespace BioAssemblyBot.Core.Orchestration.TissueAssembly
{
    public sealed class TissueGripperClient
    {
        private readonly ILog log = LogManager.GetLogger(typeof(TissueGripperClient));

        private readonly HttpClient httpClient;
        private readonly Uri tissueGripperServiceBaseUri;
        private readonly Uri runPumpUri;
        private readonly Uri stopPumpUri;

        public TissueGripperClient(Uri gripperServiceBaseUri)
        {
            // One HttpClient serves both requests of this instance.
            httpClient = new HttpClient();

            tissueGripperServiceBaseUri = gripperServiceBaseUri;
            // Resolution follows standard relative URI rules: when the base has a path that does
            // not end in a slash, its last segment is replaced rather than extended.
            runPumpUri = new Uri(tissueGripperServiceBaseUri, "robot/service/pump/run");
            stopPumpUri = new Uri(tissueGripperServiceBaseUri, "robot/service/pump/stop");
        }

        public async Task StartPumpAsync(PumpRotationalDirection direction, double dutyCycle, int frequency, CancellationToken cancelToken = new CancellationToken())
        {
            // Checked before any request, so an out-of-range duty cycle or a zero or negative
            // frequency never reaches the service.
            if (dutyCycle < 0 || dutyCycle > 1)
                throw new ArgumentOutOfRangeException(nameof(dutyCycle), "Duty cycle must be between [0.0, 1.0]");

            if (frequency <= 0)
                throw new ArgumentOutOfRangeException(nameof(frequency), "Frequency must be greater than zero.");

            var requestPayload = new RunPumpRequest
            {
                Direction = direction,
                DutyCycle = dutyCycle,
                Frequency = frequency,
                Duration = -1
            };

            string requestPayloadStr = JsonConvert.SerializeObject(requestPayload);
            var httpResponse = await httpClient.PostAsync(runPumpUri, new StringContent(requestPayloadStr, System.Text.Encoding.UTF8, "application/json"), cancelToken);

            // Throws HttpRequestException for a non-success status; the response body is not read.
            httpResponse.EnsureSuccessStatusCode();
        }

        public async Task StopPumpAsync(CancellationToken cancelToken = new CancellationToken())
        {
            var httpResponse = await httpClient.GetAsync(stopPumpUri, cancelToken);
            httpResponse.EnsureSuccessStatusCode();
        }
    }
}
