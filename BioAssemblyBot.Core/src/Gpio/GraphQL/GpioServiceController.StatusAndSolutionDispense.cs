/*
 * Sends GraphQL queries and mutations to the registered GPIO services and turns their responses
 * into GpioResult values. GetStatus queries every service in parallel and gathers the parsed
 * replies. ConnectSolutionDispense and BeginWithDiagnostics pick one service by matching its Url
 * to the given name. Both return a failure result instead of throwing when the request fails, and
 * all three methods log failures through the shared log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Dynamic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using GraphQL;
using GraphQL.Client;
using GraphQL.Client.Abstractions;
using GraphQL.Client.Serializer.Newtonsoft;
using BioAssemblyBot.Core.Gpio.Diagnostic;
using Newtonsoft.Json;

namespace BioAssemblyBot.Core.Gpio.GraphQL
{
    public partial class GpioServiceController : IGpioServiceController
    {
        #region Public Methods

        public async Task<ICollection<GpioResult>> GetStatus()
        {
            var statuses = new List<GpioResult>();

            // Parallel.ForEach runs the body on several threads at once, and List is not
            // thread-safe, so every Add is done under this lock.
            object threadLock = new object();
            Parallel.ForEach (this.GpioServices, service =>
            { 
                var query = GpioService.AllIoQuery;
                try
                {
                    // Blocks the worker thread until this service replies, so each parallel body
                    // handles one complete request.
                    var res = service.Client.SendQueryAsync<dynamic>(query).Result;
                    lock (threadLock)
                    {
                        // The response data is turned back into JSON text and parsed as an
                        // ExpandoObject, and it is tagged with the service Url so callers can tell
                        // which service each status came from.
                        statuses.Add(new GpioResult(JsonConvert.DeserializeObject<ExpandoObject>(res.Data.ToString()), url: service.Url));
                    }
                }
                catch (Exception ex)
                {
                    // The exception is swallowed, so a failing service is simply missing from the
                    // returned list.
                    log.Error(string.Format("Failed to get inputs. GPIO service url was {0}... (Exception {1})", service.Url, ex.Message));
                }
            });

            // Items are added as replies arrive, so their order may differ from the order of
            // GpioServices.
            return statuses;
        }

        public async Task<GpioResult> ConnectSolutionDispense(string name, int? port, bool useSecure, int idx, int channel)
        {
            // An unknown name gives a failure result rather than an exception.
            if (this.GpioServices.FirstOrDefault(x => x.Url == name) is null)
                return new GpioResult(false, $"{name} does not exist in registered GPIO services");

            // A null port is sent as the GraphQL null literal in the mutation
            // text.
            var query = "mutation { " +
                $"terminateBeginSolutionAssembly(hostname: \"{name}\", port: {(port?.ToString() ?? "null")}, useSecure: {useSecure.ToString().ToLower()}, idx: {idx}, channel: {channel}) " +
                "}";
        
            try
            {
                // useSecure was lowercased in the query because bool.ToString gives "True", while
                // GraphQL expects true.
                var res = await this.GpioServices.First(x => x.Url == name).Client.SendQueryAsync<dynamic>(new GraphQLRequest { Query = query });

                // If connect is missing or is not a bool, the dynamic cast throws and the catch
                // below returns a failure.
                var result = new GpioResult((bool)res.Data.terminateBeginSolutionAssembly.connect, string.Empty);
                return result;
            }
            catch (Exception ex)
            {
                // The log gets the full detail, including the query, but the returned message
                // leaves out the stack trace and the query.
                log.Error(string.Format("GPIO Client could not connect successfully. IP was {0}/{1} (useSecure {2}, idx {3}, channel {4}).... (Data {5}) (StackTrace {6}) (Exception {7}) (Inner {8}) (Query {9})",
                    name, port, useSecure, idx, channel, ex.Data, ex.StackTrace, ex.Message, ex.InnerException, query));
                return new GpioResult(false, string.Format("GPIO Client could not connect successfully. IP was {0}/{1} (useSecure {2}, idx {3}, channel {4})....",
                    name, port, useSecure, idx, channel));
            }
        }

        public async Task<Tuple<GpioResult, DiagnosticDigitalOutputsChangedEventArgs>> BeginWithDiagnostics(string name)
        {
            // Single is outside the try, so zero or several matching services make this method
            // throw instead of returning a failure.
            var gpioService = this.GpioServices.Single(x => x.Url == name);

            var query = gpioService.BeginSolutionAssemblyWithDiagnosticsQuery;

            try
            {
                var res = await gpioService.Client.SendQueryAsync<dynamic>(query);

                dynamic info = JsonConvert.DeserializeObject<ExpandoObject>(res.Data.ToString());

                // The connect flag and the diagnostics both come from the same
                // beginSolutionAssemblyWithDiagnostics field.
                return new Tuple<GpioResult, DiagnosticDigitalOutputsChangedEventArgs>(new GpioResult(info.beginSolutionAssemblyWithDiagnostics.connect), BioAssemblyBot.Core.Gpio.Diagnostic.DiagnosticDigitalOutputsChangedEventArgs.FromJson(info.beginSolutionAssemblyWithDiagnostics.diagnosticResult));
            }
            catch (Exception ex)
            {
                log.Error(string.Format("GPIO Client could not connect successfully. URL was {0}.... (Exception {1})", name, ex.Message));
                // On failure the diagnostics item is null, so callers must check Item2.
                return new Tuple<GpioResult, DiagnosticDigitalOutputsChangedEventArgs>(new GpioResult(false, $"GPIO Client could not connect successfully. URL was {name}...."), null);
            }
        }
        #endregion
    }
}
