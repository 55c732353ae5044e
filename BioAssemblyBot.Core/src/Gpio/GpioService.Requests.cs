/*
 * Turns calls into GraphQL requests on Client and turns the service's replies or exceptions into
 * GpioResult values, returning a failure instead of throwing. The read methods pass their signal
 * groups to ReadAsync, which builds one gpioState query and reshapes each group's channel list
 * through Flatten. The setters build mutation text, mostly through SetMutation, and
 * SendGpioMessage sends it and collects every service and per-channel error into the result's
 * message. WhoAmI stores the reported id through SetId and can rebuild GpioDevices. Client,
 * Address, Id and GpioDevices are shared with the rest of the class.
 */
using GraphQL;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace BioAssemblyBot.Core.Gpio
{
    /// <summary>
    /// The requests of one GPIO service: who-am-I, the channel reads and the setters. Every call is
    /// one request, and its outcome comes back as a GpioResult. A read's GraphQlResponse.Data holds
    /// one object per signal group asked for (digitalInputs, digitalOutputs, digitalPwms,
    /// analogInputs, analogOutputs), each flattened to keys "1".."n" for channels 0..n-1 (PWMs as
    /// "nEnabled", "nDutyCycle", "nFrequency"), since GraphQL names cannot start with a digit.
    /// </summary>
    public partial class GpioService
    {
        /// <summary>
        /// These names serve both as GraphQL field selections inside gpioState and as the keys of
        /// the Data object that reads return.
        /// </summary>
        private const string DigitalInputsGroup = "digitalInputs";
        private const string DigitalOutputsGroup = "digitalOutputs";
        private const string DigitalPwmsGroup = "digitalPwms";
        private const string AnalogInputsGroup = "analogInputs";
        private const string AnalogOutputsGroup = "analogOutputs";

        /// <summary>
        /// Asks the service for its system id. With reloadDevices, the device list and the signal
        /// configurations are loaded again.
        /// </summary>
        public async Task<GpioResult> WhoAmI(bool reloadDevices = false)
        {
            try
            {
                var response = await Client.SendQueryAsync<dynamic>(new GraphQLRequest { Query = "{systemId}" }).ConfigureAwait(false);
                // A missing Data or systemId yields null here, so the call fails below but still
                // hands back the raw response.
                string systemId = (string)response.Data?.systemId;
                if (string.IsNullOrEmpty(systemId))
                    return new GpioResult(false, $"GPIO service {Address} did not give its id.", response);

                // The id is stored before any reload, so it stays set even when the reload below
                // fails.
                SetId(systemId);
                if (reloadDevices)
                {
                    // The old device list is dropped before the fetch, so a failed reload leaves
                    // it without the previous entries.
                    GpioDevices.Clear();
                    if (!await GetGpioDevices().ConfigureAwait(false))
                        return new GpioResult(false, $"GPIO service {Address} devices could not be reloaded.", response);
                }

                return new GpioResult(true, string.Empty, response);
            }
            catch (Exception e)
            {
                // Any exception gives a failed result with an empty response, since no reply was
                // received.
                Log.Error(string.Format("GPIO SERVICE: WhoAmI: {0}{1}{2}{3}{4}", Address, e.Data, e.StackTrace, e.Message, e.InnerException));
                return new GpioResult(false, $"GPIO service {Address} is not reachable: {e.Message}");
            }
        }

        public Task<GpioResult> DigitalInputs(string deviceId) => ReadAsync(deviceId, DigitalInputsGroup);

        public Task<GpioResult> DigitalOutputs(string deviceId) => ReadAsync(deviceId, DigitalOutputsGroup);

        public Task<GpioResult> DigitalPwms(string deviceId) => ReadAsync(deviceId, DigitalPwmsGroup);

        public Task<GpioResult> AnalogInputs(string deviceId) => ReadAsync(deviceId, AnalogInputsGroup);

        public Task<GpioResult> AnalogOutputs(string deviceId) => ReadAsync(deviceId, AnalogOutputsGroup);

        public Task<GpioResult> Inputs(string deviceId) => ReadAsync(deviceId, AnalogInputsGroup, DigitalInputsGroup);

        public Task<GpioResult> Outputs(string deviceId) => ReadAsync(deviceId, AnalogOutputsGroup, DigitalOutputsGroup);

        /// <summary>
        /// Reads four groups in one query; PWM state is left out and is read only by DigitalPwms.
        /// </summary>
        public Task<GpioResult> All(string deviceId) =>
            ReadAsync(deviceId, AnalogInputsGroup, AnalogOutputsGroup, DigitalInputsGroup, DigitalOutputsGroup);

        private async Task<GpioResult> ReadAsync(string deviceId, params string[] groups)
        {
            // Example: groups (analogInputs, digitalInputs) give "analogInputs {channel value}
            // digitalInputs {channel value}"; only the PWM group also asks for enabled, dutyCycle
            // and frequency.
            string selections = string.Join(" ", groups.Select(g => g == DigitalPwmsGroup
                ? g + " {channel enabled dutyCycle frequency}"
                : g + " {channel value}"));
            // Example for device dev1 and the PWM group: {gpioState (deviceId: "dev1")
            // {digitalPwms {channel enabled dutyCycle frequency}} }.
            string query = "{gpioState (deviceId: \"" + deviceId + "\") {" + selections + "} }";

            try
            {
                var response = await Client.SendQueryAsync<dynamic>(new GraphQLRequest { Query = query }).ConfigureAwait(false);
                // If Data is not a JObject or has no gpioState, state is null and the read fails
                // below.
                var state = (response.Data as JObject)?["gpioState"] as JObject;
                // Service errors win: a reply carrying errors fails even when state came back.
                if (response.Errors?.Length > 0 || state == null)
                {
                    string reason = response.Errors?.Length > 0
                        ? string.Join(Environment.NewLine, response.Errors.Select(e => e.Message))
                        : $"GPIO service {Address} returned no state for {deviceId}.";
                    // The failed result keeps only the errors, not any partial data.
                    return new GpioResult(false, reason, new GraphQLResponse<dynamic> { Errors = response.Errors });
                }

                var data = new JObject();
                // The new Data holds just the requested groups; a group absent from the reply
                // gives a null array, Flatten then throws and the catch turns that into a failed
                // result.
                foreach (var group in groups)
                    data[group] = Flatten((JArray)state[group]);

                return new GpioResult(true, string.Empty, new GraphQLResponse<dynamic> { Data = data });
            }
            catch (Exception e)
            {
                Log.Error(string.Format("GPIO SERVICE: read {0}: {1}{2}{3}{4}{5}", deviceId, e.Data, e.StackTrace, e.Message, e.InnerException, query));
                return new GpioResult(false, $"GPIO service {Address} could not read {deviceId}: {e.Message}");
            }
        }

        private static JObject Flatten(JArray channels)
        {
            var flat = new JObject();
            foreach (var channel in channels)
            {
                // Channels are numbered from 0 but keys from 1: channel 2 becomes key "3".
                string key = ((int)channel["channel"] + 1).ToString(CultureInfo.InvariantCulture);
                // Only the PWM selection asks for enabled, so its presence marks a PWM entry;
                // channel 0 with enabled true, dutyCycle 50, frequency 1000 becomes "1Enabled",
                // "1DutyCycle" and "1Frequency".
                if (channel["enabled"] != null)
                {
                    flat[key + "Enabled"] = channel["enabled"];
                    flat[key + "DutyCycle"] = channel["dutyCycle"];
                    flat[key + "Frequency"] = channel["frequency"];
                }
                else if (channel["value"].Type == JTokenType.Boolean)
                {
                    // Digital values become 1 or 0, so digital and analog reads both give numbers;
                    // {channel: 1, value: true} becomes "2": 1.
                    flat[key] = (bool)channel["value"] ? 1 : 0;
                }
                else
                {
                    flat[key] = channel["value"];
                }
            }

            return flat;
        }

        /// <summary>
        /// bool.ToString gives "True", which is not a GraphQL boolean literal, hence ToLower.
        /// </summary>
        public Task<GpioResult> SetDigitalInput(string deviceId, int? channel, bool value) =>
            SendGpioMessage(SetMutation("setDigitalInputs", deviceId, channel, value.ToString().ToLower()));

        public Task<GpioResult> SetDigitalOutput(string deviceId, int? channel, bool value) =>
            SetDigitalOutputs(deviceId, new List<Tuple<int?, bool>> { new Tuple<int?, bool>(channel, value) });

        /// <summary>
        /// Uses the same response selection as SetMutation, so SendGpioMessage reads its reply the
        /// same way.
        /// </summary>
        public Task<GpioResult> SetDigitalOutputPwm(string deviceId, int? channel, bool enabled, int dutyCycle, int frequency) =>
            SendGpioMessage("mutation{ setDigitalOutputPwms(deviceChannelValueList: [{deviceId: \"" + deviceId + "\", channel: " + channel +
                ", enabled: " + enabled.ToString().ToLower() + ", dutyCycle: " + dutyCycle + ", frequency: " + frequency +
                "}]){ deviceId responses{ deviceId errorMessages channel value invalidChannelNumber}}}");

        /// <summary>
        /// Invariant culture keeps the decimal point, so 1.5 is sent as 1.5 and not 1,5.
        /// </summary>
        public Task<GpioResult> SetAnalogInputInt(string deviceId, int? channel, int value) =>
            SendGpioMessage(SetMutation("setAnalogInputs", deviceId, channel, value.ToString(CultureInfo.InvariantCulture)));

        public Task<GpioResult> SetAnalogInputFloat(string deviceId, int? channel, float value) =>
            SendGpioMessage(SetMutation("setAnalogInputs", deviceId, channel, value.ToString(CultureInfo.InvariantCulture)));

        public Task<GpioResult> SetAnalogOutputInt(string deviceId, int? channel, int value) =>
            SendGpioMessage(SetMutation("setAnalogOutputs", deviceId, channel, value.ToString(CultureInfo.InvariantCulture)));

        public Task<GpioResult> SetAnalogOutputFloat(string deviceId, int? channel, float value) =>
            SendGpioMessage(SetMutation("setAnalogOutputs", deviceId, channel, value.ToString(CultureInfo.InvariantCulture)));

        /// <summary>
        /// Example: ("setAnalogOutputs", "dev1", 2, "1.5") gives mutation{
        /// setAnalogOutputs(deviceChannelValueList: [{deviceId: "dev1", channel: 2, value: 1.5}]){
        /// ... }}.
        /// </summary>
        private static string SetMutation(string field, string deviceId, int? channel, string value) =>
            "mutation{ " + field + "(deviceChannelValueList: [{deviceId: \"" + deviceId + "\", channel: " + channel + ", value: " + value +
            "}]){ deviceId responses{ deviceId errorMessages channel value invalidChannelNumber}}}";

        /// <summary>
        /// Sends one set mutation. It succeeds when the service reports no error and no per-channel
        /// error message or invalid channel number.
        /// </summary>
        private async Task<GpioResult> SendGpioMessage(string mutation)
        {
            try
            {
                var response = await Client.SendMutationAsync<dynamic>(new GraphQLRequest { Query = mutation }).ConfigureAwait(false);
                var errors = new List<string>();
                if (response.Errors != null)
                    errors.AddRange(response.Errors.Select(e => e.Message));

                // Takes the first field of Data, whatever the mutation is called, as the array of
                // per-device results.
                var results = (response.Data as JObject)?.Properties().FirstOrDefault()?.Value as JArray;
                // An empty reply without errors still counts as a failure, by way of this message.
                if (results == null && errors.Count == 0)
                    errors.Add($"GPIO service {Address} gave no result.");

                foreach (var channelResponse in results?.SelectMany(r => r["responses"]) ?? Enumerable.Empty<JToken>())
                {
                    errors.AddRange(channelResponse["errorMessages"]?.Values<string>() ?? Enumerable.Empty<string>());
                    // An invalid channel adds its own message only when the service sent no error
                    // text for it, so the fault is not reported twice.
                    if ((bool?)channelResponse["invalidChannelNumber"] == true && !channelResponse["errorMessages"].HasValues)
                        errors.Add($"Invalid channel {channelResponse["channel"]} on {channelResponse["deviceId"]}");
                }

                // Succeeds only when no error was gathered; the messages are joined one per line,
                // and the response is kept either way.
                return new GpioResult(errors.Count == 0, string.Join(Environment.NewLine, errors), response);
            }
            catch (Exception e)
            {
                Log.Error(string.Format("GPIO SERVICE: {0}{1}{2}{3}{4}{5}", Id, e.Data, e.StackTrace, e.Message, e.InnerException, mutation));
                return new GpioResult(false, $"GPIO service {Address} could not be set: {e.Message}");
            }
        }
    }
}
