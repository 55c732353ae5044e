/*
 * Talks to the workstation's GraphQL service over HTTP: each public method posts a fixed JSON
 * request to one URI, checks the HTTP status, parses the JSON reply and maps selected fields to
 * typed results. RaiseBoatAsync and LowerBoatAsync send mutations and return the server's
 * MutationStatus, while GetStatusAsync reads boat, temperature probe and storage bay fields into a
 * WorkstationStatus. All calls share one HttpClient and keep no other state, so no call order is
 * required. String fields from the reply become enums by name, and any name that does not parse
 * ends the call with a KeyNotFoundException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using Calbetor.GraphQL.Model.Enumerations;
using Calbetor.GraphQL.Models;
using Calbetor.Hardware.TissueAssembly.Workstation.Models;

using Newtonsoft.Json.Linq;

using log4net;

namespace Calbetor.Hardware.TissueAssembly.Workstation
{
    public sealed class TissueAssemblyWorkstationClient
    {
        /// <summary>
        /// Endpoint that every request from this instance is posted to.
        /// </summary>
        private readonly Uri _serviceUri;

        private readonly ILog _log = LogManager.GetLogger(typeof(TissueAssemblyWorkstationClient));
        /// <summary>
        /// One HttpClient for the life of this object, reused by all three methods.
        /// </summary>
        private readonly HttpClient _httpClient = new HttpClient();

        public TissueAssemblyWorkstationClient(Uri serviceUri)
        {
            _serviceUri = serviceUri;
        }

        /// <summary>
        /// Returns the mutation result the server reports. A non-success HTTP status throws from
        /// EnsureSuccessStatusCode before any parsing, and cancelToken is passed only to the POST.
        /// </summary>
        public async Task<MutationStatus> RaiseBoatAsync(CancellationToken cancelToken = default)
        {
            _log.Info("Raising tissue component boat...");
            // JSON envelope whose query value is the GraphQL mutation. As written it spans several
            // lines, which a JSON string may not do, so it is flattened below.
            var query = @"
                {
                    ""query"": ""mutation RaiseBoat {
                        tissueComponentBoat {
                            raise {
                                mutationId
                                executionState
                                message
                            }
                        }
                    }"",
                    ""operationName"": ""RaiseBoat""
                }
            ";

            // Drops every whitespace character except the plain space, such as newline, carriage
            // return and tab, so the body becomes one line. Indentation spaces survive, which
            // keeps GraphQL tokens such as mutationId and executionState apart.
            string requestMessage = new string(query.ToCharArray().Where(c => (c == ' ') || (!char.IsWhiteSpace(c))).ToArray());

            var responseMessage = await _httpClient.PostAsync(_serviceUri, new StringContent(requestMessage, System.Text.Encoding.UTF8, "application/json"), cancelToken);
            responseMessage.EnsureSuccessStatusCode();

            var statusJson = JObject.Parse(await responseMessage.Content.ReadAsStringAsync());

            // Reads data.tissueComponentBoat.raise; if the reply lacks one of these objects, the
            // chained indexers throw instead of returning a status.
            string mutationId = statusJson["data"]["tissueComponentBoat"]["raise"].Value<string>("mutationId");
            string messageStr = statusJson["data"]["tissueComponentBoat"]["raise"].Value<string>("message");
            string executionState = statusJson["data"]["tissueComponentBoat"]["raise"].Value<string>("executionState");

            // Enum.TryParse here is case-sensitive, so the server's state must spell a
            // MutationExecutionState member exactly; a null or unknown name throws.
            if(false == Enum.TryParse(executionState, out MutationExecutionState mutationExecutionState))
            {
                throw new KeyNotFoundException("Unexpected mutation execution state: " + executionState);
            }

            return new MutationStatus()
            {
                MutationId = mutationId,
                ExecutionState = mutationExecutionState,
                Message = messageStr
            };
        }

        /// <summary>
        /// Same request and parsing steps as RaiseBoatAsync, but with the lower mutation and the
        /// data.tissueComponentBoat.lower path.
        /// </summary>
        public async Task<MutationStatus> LowerBoatAsync(CancellationToken cancelToken = default)
        {
            _log.Info("Lowering tissue component boat...");
            var query = @"
                {
                    ""query"": ""mutation LowerBoat {
                        tissueComponentBoat {
                            lower {
                                mutationId
                                executionState
                                message
                            }
                        }
                    }"",
                    ""operationName"": ""LowerBoat""
                }
            ";

            string requestMessage = new string(query.ToCharArray().Where(c => (c == ' ') || (!char.IsWhiteSpace(c))).ToArray());

            var responseMessage = await _httpClient.PostAsync(_serviceUri, new StringContent(requestMessage, System.Text.Encoding.UTF8, "application/json"), cancelToken);
            responseMessage.EnsureSuccessStatusCode();

            var statusJson = JObject.Parse(await responseMessage.Content.ReadAsStringAsync());

            string mutationId = statusJson["data"]["tissueComponentBoat"]["lower"].Value<string>("mutationId");
            string messageStr = statusJson["data"]["tissueComponentBoat"]["lower"].Value<string>("message");
            string executionState = statusJson["data"]["tissueComponentBoat"]["lower"].Value<string>("executionState");

            if(false == Enum.TryParse(executionState, out MutationExecutionState mutationExecutionState))
            {
                throw new KeyNotFoundException("Unexpected mutation execution state: " + executionState);
            }

            return new MutationStatus()
            {
                MutationId = mutationId,
                ExecutionState = mutationExecutionState,
                Message = messageStr
            };
        }

        /// <summary>
        /// Fetches the boat, both temperature probes and the storage bay in one query and builds a
        /// WorkstationStatus; the same HTTP and parsing failures as the mutations apply.
        /// </summary>
        public async Task<WorkstationStatus> GetStatusAsync(CancellationToken cancelToken = default)
        {
            var query = @"
                {
                    ""query"": ""query WorkstationStatus {
                        tissueComponentBoat {
                            position
                            state
                        }
                        mediaContainer {
                            temperatureProbeA {
                                currentTemperature
                            }
                            temperatureProbeB {
                                currentTemperature
                            }
                        }
                        storageBay {
                            hasTool
                            tool {
                                toolType
                            }
                        }
                    }"",
                    ""operationName"": ""WorkstationStatus""
                }
            ";

            string requestMessage = new string(query.ToCharArray().Where(c => (c == ' ') || (!char.IsWhiteSpace(c))).ToArray());

            var responseMessage = await _httpClient.PostAsync(_serviceUri, new StringContent(requestMessage, System.Text.Encoding.UTF8, "application/json"), cancelToken);
            responseMessage.EnsureSuccessStatusCode();

            var statusJson = JObject.Parse(await responseMessage.Content.ReadAsStringAsync());

            // Each probe is read from its own object under mediaContainer and converted to double.
            double temperatureA = statusJson["data"]["mediaContainer"]["temperatureProbeA"].Value<double>("currentTemperature");
            double temperatureB = statusJson["data"]["mediaContainer"]["temperatureProbeB"].Value<double>("currentTemperature");

            // State and position are matched to the local enums by exact name: for example
            // "RAISED" parses to RAISED, while "Raised" fails and throws.
            string boatState = statusJson["data"]["tissueComponentBoat"].Value<string>("state");
            if(false == Enum.TryParse(boatState, out TissueComponentBoatState boatStateEnum))
            {
                throw new KeyNotFoundException("Unexpected tissue component boat state: " + boatState);
            }

            string boatPosition = statusJson["data"]["tissueComponentBoat"].Value<string>("position");
            if(false == Enum.TryParse(boatPosition, out TissueComponentBoatPosition boatPositionEnum))
            {
                throw new KeyNotFoundException("Unexpected tissue component boat position: " + boatPosition);
            }

            // hasTool decides whether the tool object is read at all. When it is false, tool is
            // never indexed and StoredToolType stays UNKNOWN.
            bool isStoringTool = statusJson["data"]["storageBay"].Value<bool>("hasTool");
            TissueAssemblyStorageBayToolType toolTypeEnum = TissueAssemblyStorageBayToolType.UNKNOWN;
            if(isStoringTool)
            {
                string toolType = statusJson["data"]["storageBay"]["tool"].Value<string>("toolType");

                // The toolType name must match a member such as AmbientTissueGripper. A reported
                // name of UNKNOWN would also parse, so that value alone does not mean the bay is
                // empty.
                if(false == Enum.TryParse(toolType, out toolTypeEnum))
                {
                    throw new KeyNotFoundException("Unexpected tissue assembly workstation storage bay tool type: " + toolType);
                }
            }

            return new WorkstationStatus()
            {
                TemperatureA = temperatureA,
                TemperatureB = temperatureB,
                BoatState = boatStateEnum,
                BoatPosition = boatPositionEnum,
                IsStoringTool = isStoringTool,
                StoredToolType = toolTypeEnum
            };
        }
    }
}
