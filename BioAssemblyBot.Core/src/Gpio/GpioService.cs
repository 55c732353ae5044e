/*
 * Loads a GPIO service's system id, device card layout and per-device signal configurations over
 * GraphQL at construction time, and sends digital output changes as GraphQL mutations. The
 * constructor blocks on GetId and then on GetGpioDevices. GetGpioDevices first fetches the device
 * ids, adds one GpioDevice per returned device to GpioDevices, and then calls
 * GetGpioSignalConfigurations, which looks those same objects up by id and fills in their signal
 * lists. Each loader logs its own failure and returns false, and the constructor turns that into
 * an exception. SetDigitalOutputs builds a mutation string and passes it to SendGpioMessage.
 */
using BioAssemblyBot.Core.Gpio.Diagnostic;
using GraphQL;
using GraphQL.Client.Http;
using GraphQL.Client.Serializer.Newtonsoft;
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BioAssemblyBot.Core.Gpio
{
    public partial class GpioService
    {
        private readonly string serviceAddress;
        private string id;
        private readonly QueuedLock readLock = new QueuedLock();

        /// <summary>
        /// Every query in this class goes through this client, so assigning a new one redirects all
        /// later requests.
        /// </summary>
        public GraphQLHttpClient Client { get; set; }

        private static readonly ILog Log = LogManager.GetLogger(typeof(GpioService));

        DiagnosticAnalogInputsChangedEventArgs _diagnosticAnalogInputsChangedEventArgs;
        DiagnosticAnalogOutputsChangedEventArgs _diagnosticAnalogOutputsChangedEventArgs;
        DiagnosticDigitalInputsChangedEventArgs _diagnosticDigitalInputsChangedEventArgs;
        DiagnosticDigitalOutputsChangedEventArgs _diagnosticDigitalOutputsChangedEventArgs;


        /// <summary>
        /// Filled in place during construction, and GetGpioSignalConfigurations resolves devices
        /// against it, so entries must already be here before signal lists are loaded.
        /// </summary>
        public List<GpioDevice> GpioDevices = new List<GpioDevice>();

        public GpioService(string gpioServiceAddress)
        {
            serviceAddress = gpioServiceAddress;
            Client = new GraphQLHttpClient($"http://{Address}/GraphQL", new NewtonsoftJsonSerializer());

            // Runs before the device queries so that Id is already set when their error logs
            // include it; GetId contains no await, so it completes synchronously.
            if (!GetId().Result)
                throw new Exception("Failed to initialize GpioService");

            // get gpio configurations
            if (!GetGpioDevices().Result)
                throw new Exception("Failed to initialize Gpio Configuration!");
        }

        public string Address
        {
            get { return serviceAddress; }
        }

        public string Id
        {
            get { return id; }
        }

        private void SetId(string value)
        {
            id = value;
        }

        public event EventHandler<DiagnosticDigitalInputsChangedEventArgs> DigitalInputsChanged;

        public event EventHandler<DiagnosticDigitalOutputsChangedEventArgs> DigitalOutputsChanged;

        public event EventHandler<DiagnosticAnalogInputsChangedEventArgs> AnalogInputsChanged;

        public event EventHandler<DiagnosticAnalogOutputsChangedEventArgs> AnalogOutputsChanged;

        private async Task<bool> GetId()
        {
            try
            {
                var graphRequest = new GraphQLRequest
                {
                    Query = "{systemId}"
                };

                // Blocks on the response, and Data is dynamic, so a missing systemId field only
                // fails when it is accessed; the catch below turns that failure into false.
                var graphResponse = Client.SendQueryAsync<dynamic>(graphRequest).Result;
                SetId((string)graphResponse.Data.systemId);

            }
            catch (Exception e)
            {
                // The four parts are concatenated with no separators.
                Log.Error(string.Format("{0}{1}{2}{3}", e.Data, e.StackTrace, e.Message, e.InnerException));
                return false;
            }

            return true;
        }


        private async Task<IEnumerable<string>> GetGpioDeviceIds()
        {
            IEnumerable<string> deviceIds = null;
            try
            {
                var graphRequest = new GraphQLRequest
                {
                    Query = "{systemStatus {gpioService {devices { id} } } }"
                };
                var graphResponse = Client.SendQueryAsync<dynamic>(graphRequest).Result;
                // Devices come back as objects with an id field. A failure here gives an empty
                // list, which GetGpioDevices still turns into a query.
                deviceIds = ((IEnumerable<dynamic>)graphResponse.Data.systemStatus.gpioService.devices).Select(d => (string)d.id).ToList();
            }
            catch (Exception e)
            {
                Log.Error(string.Format("{0}{1}{2}{3}{4}", Id, e.Data, e.StackTrace, e.Message, e.InnerException));
                // An empty list rather than null, so GetGpioDevices can still call ToList on the
                // result and build its query.
                return new List<string>();
            }
            return deviceIds;
        }

        private async Task<bool> GetGpioDevices()
        {
            // Ids are quoted and comma-joined by GetIdListString before being spliced into the ids
            // argument below.
            string deviceIds = GetIdListString((await GetGpioDeviceIds()).ToList());
            string query = "{gpioConfiguration {devices (ids: [" + deviceIds + "*]) {id name gpioCards} } }";

            try
            {
                var graphRequest = new GraphQLRequest
                {
                    Query = query
                };
                var graphResponse = Client.SendQueryAsync<dynamic>(graphRequest).Result;

                // Count and the indexer come from the dynamically deserialized devices array; a
                // response without that path throws and is caught below.
                int count = graphResponse.Data.gpioConfiguration.devices.Count;
                for (int i = 0; i < count; i++)
                {
                    var device = graphResponse.Data.gpioConfiguration.devices[i];
                    // Reads each device's card offsets, card counts for the four signal kinds and
                    // the card version. A missing or null integer field makes its cast throw, and
                    // devices added earlier in this loop stay in GpioDevices even though false is
                    // returned.
                    GpioDevice gpioDevice = new GpioDevice(device.id.ToString(), (int)device.gpioCards.analogInputsCardOffset,
                        (int)device.gpioCards.analogOutputsCardOffset, (int)device.gpioCards.digitalInputsCardOffset,
                        (int)device.gpioCards.digitalOutputsCardOffset, (int)device.gpioCards.numOfAnalogInputsCards,
                        (int)device.gpioCards.numOfAnalogOutputsCards, (int)device.gpioCards.numOfDigitalInputsCards,
                        (int)device.gpioCards.numOfDigitalOutputsCards, device.gpioCards.version.ToString());
                    GpioDevices.Add(gpioDevice);
                }
            }
            catch (Exception e)
            {
                Log.Error(string.Format("GPIO SERVICE: GetGpioDevices: {0}{1}{2}{3}{4}{5}", Id, deviceIds, e.Data, e.StackTrace, e.Message, e.InnerException));
                return false;
            }

            //Update Signal Configurations 
            if (!GetGpioSignalConfigurations().Result)
                return false;

            return true;
        }

        private async Task<bool> GetGpioSignalConfigurations()
        {
            // Ids come from the devices actually loaded, not from the first id query, so a device
            // missing from the configuration response is not queried here.
            string deviceIds = GetIdListString(GpioDevices.Select(d => d.DeviceId).ToList());
            string query = "{gpioConfiguration {devices (ids: [" + deviceIds + "*]){id signalConfigurations {pinNumber cardNumber signalName type " +
                " invertedLogic physicalPort dotNetInterfaceType pressureSensorPowerSupply resistance description } } } }";

            try
            {
                var graphRequest = new GraphQLRequest
                {
                    Query = query
                };
                var graphResponse = Client.SendQueryAsync<dynamic>(graphRequest).Result;

                int count = graphResponse.Data.gpioConfiguration.devices.Count;
                for (int i = 0; i < count; i++)
                {
                    var newDevice = graphResponse.Data.gpioConfiguration.devices[i];
                    string deviceId = newDevice.id.ToString();
                    // An empty id throws, and the catch below returns false for the whole load.
                    if (string.IsNullOrEmpty(deviceId))
                        throw new IndexOutOfRangeException(string.Format("Invalid GPIO device id: {0}", deviceId));

                    // A returned device that is not already in GpioDevices throws instead of being
                    // added.
                    GpioDevice device = GpioDevices.FirstOrDefault(d => d.DeviceId == deviceId);
                    if (device == null)
                        throw new ArgumentNullException(string.Format("GPIO device {0} not found", deviceId));

                    int signalCount = newDevice.signalConfigurations.Count;
                    var signalConfigurations = new List<GpioSignalConfiguration>();
                    for (int j = 0; j < signalCount; j++)
                    {
                        var signal = newDevice.signalConfigurations[j];
                        int cardNumber = (int)signal.cardNumber;
                        // Pin number, pressure sensor supply and resistance are cast to nullable
                        // types, so null values are accepted for them. The other casts throw on
                        // null.
                        float? pinNumber = (float?)signal.pinNumber;
                        string signalName = (string)signal.signalName;
                        int signalType = (int)signal.type;
                        bool invertedLogic = (bool)signal.invertedLogic;
                        bool physicalPort = (bool)signal.physicalPort;
                        string dotNetInterfaceType = (string)signal.dotNetInterfaceType;
                        float? pressureSensorPowerSupply = (float?)signal.pressureSensorPowerSupply;
                        int? resistance = (int?)signal.resistance;
                        string description = (string)signal.description;


                        GpioSignalConfiguration deviceSignalConfig = new GpioSignalConfiguration(cardNumber, pinNumber,
                            signalType, signalName, invertedLogic, dotNetInterfaceType, physicalPort,
                            resistance, pressureSensorPowerSupply, description);

                        signalConfigurations.Add(deviceSignalConfig);
                    }

                    // Replaces the device's list rather than merging into it. If a later device
                    // throws, devices handled before it keep their new lists.
                    device.SignalConfigurations = signalConfigurations;
                }
            }
            catch (Exception e)
            {
                Log.Error(string.Format("GPIO SERVICE: GetGpioSignalConfigurations: {0}{1}{2}{3}{4}", Id, e.Data, e.StackTrace, e.Message, e.InnerException));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Wraps each id in double quotes and joins them with commas, for example ["a","b"] gives
        /// "a","b" with the quotes included. An empty list gives an empty string, and quotes inside
        /// an id are not escaped.
        /// </summary>
        private static string GetIdListString(List<string> ids)
        {
            string listString = string.Empty;

            int count = ids.Count;
            for (int i = 0; i < count; i++)
            {
                listString += "\"" + ids[i] + "\"";
                if (i < count - 1)
                {
                    listString += ",";
                }
            }

            return listString;
        }

        public void GetDigitalInputs()
        {
        }
        public void GetDigitalOutputs()
        {
            var diagnosticDigitalOutputsChangedEventArgs = new DiagnosticDigitalOutputsChangedEventArgs();
            // Keeps the most recent args object in the field, replacing any earlier one.
            _diagnosticDigitalOutputsChangedEventArgs = diagnosticDigitalOutputsChangedEventArgs;

        }
        public void GetAnalogInputInt()
        {
        }
        public void GetAnalogInputFloat()
        {
        }
        public void GetAnalogOutputInt()
        {
        }
        public void GetAnalogOutputFloat()
        {
        }

        public void GetAllInt()
        {
        }

        public void GetAllFloat()
        {
        }
        /// <summary>
        /// Each tuple becomes one object literal. For device "d1", channel 3 and true, this
        /// produces {deviceId: "d1", channel: 3, value: true},. The value is lowercased because
        /// bool.ToString gives "True". The trailing comma is harmless because GraphQL ignores
        /// commas, and an empty list gives an empty array.
        /// </summary>
        public Task<GpioResult> SetDigitalOutputs(string deviceId, List<Tuple<int?, bool>> channelValueList)
        {
            string channelValueListString = string.Empty;
            foreach (var channelValue in channelValueList)
            {
                (var channel, var value) = channelValue;
                channelValueListString += "{deviceId: \"" + deviceId + "\", channel: " + channel + ", value: " + value.ToString().ToLower() + "},";
            }

            // Asks for a response per device with its error messages, channel, value and an
            // invalid channel number field, so the caller can see which channels were rejected.
            var mutate = "mutation{ setDigitalOutputs(deviceChannelValueList: [" + channelValueListString + "]){ deviceId responses{ deviceId errorMessages channel value invalidChannelNumber}}}";
            return SendGpioMessage(mutate);
        }
    }

}
