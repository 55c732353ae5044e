/*
 * Gathers the latest payload from every GPIO service, sets one digital output on a named service,
 * and waits for a digital input change on a named peripheral. The wait brackets itself with
 * GraphQL requests that select the peripheral first and deselect it afterwards, so the select and
 * deselect calls are always paired around the wait.
 */
using GraphQL;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BioAssemblyBot.Core.Gpio.Diagnostic;

namespace BioAssemblyBot.Core.Gpio.GraphQL
{
    public partial class GpioServiceController : IGpioServiceController
    {
        /// <summary>
        /// Runs synchronously despite the async signature, since nothing is awaited; the order of
        /// results follows which parallel iteration finishes first, not the order of the services.
        /// </summary>
        public async Task<ICollection<GpioResult>> GetLastPayloadsAsync()
        {
            List<GpioResult> returnValue = new List<GpioResult>();
            object location = new object();
            Parallel.ForEach<GpioService>(services, new Action<GpioService>(service =>
            {
                GpioResult current = CreatePayload(service);
                object obj = location;
                // List<T> is not thread-safe, so each parallel add is serialized through this
                // lock.
                Monitor.Enter(obj);
                try
                {
                    returnValue.Add(current);
                }
                finally
                {
                    Monitor.Exit(obj);
                }
            }));
            return returnValue;
        }

        public async Task<GpioResult> SetDigitalOutputsByNameAsync(string name, int? number, bool state)
        {
            GpioResult returnValue;
            // Unknown names fail here, before any output is touched.
            if (GetServiceByName(name) == null)
            {
                returnValue = new GpioResult(false, name + StringTable.Get(-86359913));
                return returnValue;
            }
            // SetDigitalOutputs takes a list of (number, state) pairs, so the single request is
            // wrapped; the number may be null.
            List<Tuple<int?, bool>> numberToSetInPayload = new List<Tuple<int?, bool>>(1)
            {
                new Tuple<int?, bool>(number, state)
            };
            await SetDigitalOutputs(name, numberToSetInPayload);
            returnValue = new GpioResult(true, StringTable.Get(-86346922));
            return returnValue;
        }

        public async Task<Tuple<GpioResult, DiagnosticDigitalInputsChangedEventArgs>>
            WaitForDigitalInputChangedAsync(string name)
        {
            string selectQuery = "query($name:PeripheralName!){ selectPeripheral(name: $name) }";
            GraphQLResponse<dynamic> initialResult = await SendRequestAsync(new GraphQLRequest
            {
                Query = selectQuery,
                Variables = new
                {
                    name = name
                }
            });
            // The finally block runs on every exit, including the not-found return and any
            // exception thrown by the wait.
            try
            {
                GpioService srv = GetServiceByName(name);
                if (srv == null)
                {
                    return Tuple.Create(new GpioResult(false, $"{name} {StringTable.Get(-86359913)}"), new DiagnosticDigitalInputsChangedEventArgs(-1, false));
                }

                // No timeout is applied, so this await lasts until the service reports a change.
                DiagnosticDigitalInputsChangedEventArgs args = await srv.WaitForDigitalInputChanged();
                return Tuple.Create(new GpioResult(true, StringTable.Get(-86346922)), args);
            }
            finally
            {
                // Deselects only when the select request returned a response.
                if (initialResult != null)
                {
                    await SendRequestAsync(new GraphQLRequest
                    {
                        Query = "mutation($name:PeripheralName!){ deselectPeripheral(name: $name) }",
                        Variables = new
                        {
                            name = name
                        }
                    });
                }
            }
        }
    }
}
