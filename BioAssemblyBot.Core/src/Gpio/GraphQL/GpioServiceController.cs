/*
 * Routes GPIO queries and commands by device id to one of several GpioService clients built from
 * the calibration's service list, and turns their GraphQL JSON replies into diagnostic
 * event-argument objects. The constructor rejects calibrations that repeat a service address, then
 * creates one GpioService per entry in calibration order. Each per-device call first finds the
 * service whose GpioDevices list holds that id, then awaits that service's request. When Data is
 * present, the one-based numeric keys in each data group become zero-based channel entries, and
 * the number of channels comes from the matching enum. Ping and ReloadDevices send to every
 * service at once, while Connected and Connect block on a who-am-I request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Calibration.Gpio;
using BioAssemblyBot.Core.Gpio.Diagnostic;
using log4net;
using Newtonsoft.Json.Linq;

namespace BioAssemblyBot.Core.Gpio.GraphQL
{
    /// <summary>
    ///     This class will orchestrate requests to any registered GPIO services.
    /// </summary>
    public partial class GpioServiceController : IGpioServiceController
    {
        /// <summary>
        /// Shared by all instances, and used only by Connect to record a who-am-I request that did
        /// not succeed.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(typeof(GpioServiceController));
        private readonly CalibrationValues _calibration;
        /// <summary>
        /// Holds one client per calibration entry and is filled once in the constructor. Every
        /// device lookup walks it in this order, so if two services list the same device id, the
        /// earlier one wins.
        /// </summary>
        private readonly List<GpioService> _gpioServices = new List<GpioService>();
        /// <summary>
        /// Needs a calibration whose Gpio.GpioServices can be enumerated. An empty list is accepted
        /// and gives a controller with no services, so every device lookup returns null.
        /// </summary>
        public GpioServiceController(CalibrationValues calibration)
        {
            // Validation runs before anything is stored, so a duplicate address throws before any
            // GpioService is created.
            ValidateCalibration(calibration);
            _calibration = calibration;
            // Keeps the calibration order, which decides which service answers first in the
            // lookups below.
            foreach (var gpioService in calibration.Gpio.GpioServices)
                _gpioServices.Add(new GpioService(gpioService.ServiceAddress));
        }

        public event EventHandler<DiagnosticDigitalInputsChangedEventArgs>
            DigitalInputsChanged;

        public event EventHandler<DiagnosticDigitalOutputsChangedEventArgs>
            DigitalOutputsChanged;

        public event EventHandler<DiagnosticAnalogInputsChangedEventArgs>
            AnalogInputsChanged;

        public event EventHandler<DiagnosticAnalogOutputsChangedEventArgs>
            AnalogOutputsChanged;

        /// <summary>
        /// Throws only when two entries share a ServiceAddress. Device ids are not checked here, so
        /// the same id may appear under several services.
        /// </summary>
        private void ValidateCalibration(CalibrationValues calibration)
        {
            if (!calibration.Gpio.GpioServices.Any())
                // No GpioServices? no problem.
                return;
            // Compares the number of distinct addresses with the number of entries. For example,
            // addresses A, B, A give 2 distinct against 3 entries, so it throws; A, B give 2
            // against 2, so it passes.
            if (calibration.Gpio.GpioServices.Select(gpioService => gpioService.ServiceAddress).Distinct().Count() !=
                calibration.Gpio.GpioServices.Count())
                throw new Exception("GPIO service addresses aren't unique across GPIO services.");
        }

        /// <summary>
        /// Flattens every service's device ids in service order, then device order. Nothing here
        /// removes repeated ids, so an id listed by two services appears twice.
        /// </summary>
        public List<string> DeviceIdentifiers()
        {
            var deviceIds = new List<string>();
            foreach (var gpioService in _gpioServices)
            foreach (var gpioDevice in gpioService.GpioDevices)
                deviceIds.Add(gpioDevice.DeviceId);
            return deviceIds;
        }

        /// <summary>
        /// Returns the first device whose DeviceId matches exactly, by ordinal string equality, or
        /// null when no service lists it.
        /// </summary>
        public IGpioDevice FindDevice(string deviceId)
        {
            foreach (var gpioService in _gpioServices)
            foreach (var gpioDevice in gpioService.GpioDevices)
                if (gpioDevice.DeviceId == deviceId)
                    return gpioDevice;

            return null;
        }

        /// <summary>
        /// Uses the same search as FindDevice but returns the owning service. Every per-device
        /// method relies on its null result to detect an unknown id.
        /// </summary>
        private GpioService FindGpioServiceByDeviceId(string deviceId)
        {
            foreach (var gpioService in _gpioServices)
            foreach (var gpioDevice in gpioService.GpioDevices)
                if (gpioDevice.DeviceId == deviceId)
                    return gpioService;

            return null;
        }

        /// <summary>
        ///     Ping the GPIO services to see if they're available.
        /// </summary>
        public async Task<ICollection<GpioResult>> Ping()
        {
            // ToList starts every who-am-I request before anything is awaited, so the services are
            // queried at the same time rather than one after another.
            var requests = _gpioServices.Select(PingService).ToList();
            // WhenAll keeps the results in _gpioServices order, and with no services it gives an
            // empty array. If any request faults, the await rethrows and no results are returned.
            var results = await Task.WhenAll(requests);
            return results;
        }

        private static async Task<GpioResult> PingService(GpioService gpioService)
        {
            // Calls who-am-I with no argument, which is where this differs from the reload helper
            // below, which passes true.
            return await gpioService.WhoAmI();
        }

        /// <summary>
        ///     Reloads devices from services
        /// </summary>
        public async Task<ICollection<GpioResult>> ReloadDevices()
        {
            // The method group resolves to the private static overload that takes a GpioService,
            // not to this public method.
            var requests = _gpioServices.Select(ReloadDevices).ToList();
            var results = await Task.WhenAll(requests);
            return results;
        }

        private static async Task<GpioResult> ReloadDevices(GpioService gpioService)
        {
            // Passing true is the only difference from PingService.
            return await gpioService.WhoAmI(true);
        }

        /// <summary>
        ///     Return all digital input values
        /// </summary>
        public async Task<Tuple<GpioResult, DiagnosticDigitalInputsChangedEventArgs>> DigitalInputs(string deviceId)
        {
            // An unknown device gives a tuple whose two items are both null, so a null GpioResult
            // item means no service owned the id.
            var gpioService = FindGpioServiceByDeviceId(deviceId);
            if (gpioService == null) return new Tuple<GpioResult, DiagnosticDigitalInputsChangedEventArgs>(null, null);
            var requests = gpioService
                .DigitalInputs(deviceId).ConfigureAwait(false);
            var result = await requests;
            // With no Data, the result is still returned so the caller can inspect the service's
            // reply, but the arguments item is null.
            if (result.GraphQlResponse.Data is null)
            {
                return new Tuple<GpioResult, DiagnosticDigitalInputsChangedEventArgs>(result, null);
            }

            // Data is dynamic, so digitalInputs is looked up at run time and cast to a JObject
            // keyed by channel number.
            var inputStates = (JObject) result.GraphQlResponse.Data.digitalInputs;
            // The args are dynamic, so Inputs is resolved at run time.
            dynamic args = new DiagnosticDigitalInputsChangedEventArgs();
            // The channel count is the number of InputDigitalEnum values. For example, eight
            // values read keys "1" through "8" into channels 0 through 7.
            var digInputs = typeof(InputDigitalEnum).GetEnumValues().Length;
            for (var i = 0; i < digInputs; i++)
            {
                // Each entry gets its zero-based index i and empty or default remaining arguments.
                // Only Value is filled from the reply.
                var arg = new DiagnosticDigitalInputsChangedEventArgs.DigitalInput(i, new List<InputDigitalEnum>(), null, false)
                {
                    Value = inputStates.Value<byte>((i + 1).ToString())
                };
                // Entries are added in index order, so position in Inputs matches the channel
                // index.
                args.Inputs.Add(arg);
            }

            return new Tuple<GpioResult, DiagnosticDigitalInputsChangedEventArgs>(result, args);
        }

        /// <summary>
        ///     Return all digital output values
        /// </summary>
        public async Task<Tuple<GpioResult, DiagnosticDigitalOutputsChangedEventArgs>> DigitalOutputs(string deviceId)
        {
            var gpioService = FindGpioServiceByDeviceId(deviceId);
            // An unknown device gives a tuple of two nulls, the same as DigitalInputs.
            if (gpioService == null) return new Tuple<GpioResult, DiagnosticDigitalOutputsChangedEventArgs>(null, null);
            var requests = gpioService
                .DigitalOutputs(deviceId).ConfigureAwait(false);
            var result = await requests;
            if (result.GraphQlResponse.Data is null)
            {
                return new Tuple<GpioResult, DiagnosticDigitalOutputsChangedEventArgs>(result, null);
            }

            // Reads the digitalOutputs group of Data, keyed by one-based channel number as the
            // inputs are.
            var outputStates = (JObject) result.GraphQlResponse.Data.digitalOutputs;
            dynamic args = new DiagnosticDigitalOutputsChangedEventArgs();
            // Counts OutputDigitalEnum values, so the number of output channels follows that enum
            // and not the input enum.
            var digInputs = typeof(OutputDigitalEnum).GetEnumValues().Length;
            for (var i = 0; i < digInputs; i++)
            {
                // Value is read as a byte from the key one above the index, so channel 0 reads
                // "1".
                var arg = new DiagnosticDigitalOutputsChangedEventArgs.DigitalOutput(i, new List<OutputDigitalEnum>(), null)
                {
                    Value = outputStates.Value<byte>((i + 1).ToString())
                };
                args.Outputs.Add(arg);
            }

            return new Tuple<GpioResult, DiagnosticDigitalOutputsChangedEventArgs>(result, args);
        }

        /// <summary>
        /// Returns the PWM state of each digital output channel, with a tuple of two nulls for an
        /// unknown device and a null arguments item when Data is null.
        /// </summary>
        public async Task<Tuple<GpioResult, DiagnosticDigitalPwmsChangedEventArgs>> DigitalPwms(string deviceId)
        {
            var gpioService = FindGpioServiceByDeviceId(deviceId);
            if (gpioService == null)
                return new Tuple<GpioResult, DiagnosticDigitalPwmsChangedEventArgs>(null, null);
            var requests = gpioService
                .DigitalPwms(deviceId).ConfigureAwait(false);
            var result = await requests;
            if (result.GraphQlResponse.Data is null)
            {
                return new Tuple<GpioResult, DiagnosticDigitalPwmsChangedEventArgs>(result, null);
            }

            // The digitalPwms group holds three keys per channel, each formed by prefixing the
            // one-based channel number.
            var outputStates = (JObject) result.GraphQlResponse.Data.digitalPwms;
            dynamic args = new DiagnosticDigitalPwmsChangedEventArgs();
            // The channel count comes from OutputDigitalPwmEnum, while each entry is built with an
            // OutputDigitalEnum list.
            var digInputs = typeof(OutputDigitalPwmEnum).GetEnumValues().Length;
            for (var i = 0; i < digInputs; i++)
            {
                // For index 0, the keys read are "1Enabled", "1DutyCycle" and "1Frequency". For
                // index 2, they are "3Enabled", "3DutyCycle" and "3Frequency".
                var arg = new DiagnosticDigitalPwmsChangedEventArgs.DigitalPwm(i, new List<OutputDigitalEnum>(), null)
                {
                    Enabled = outputStates.Value<bool>( (i + 1) + "Enabled")
                    , DutyCycle = outputStates.Value<int>((i + 1) + "DutyCycle")
                    , Frequency = outputStates.Value<int>((i + 1) + "Frequency")
                };
                args.Pwms.Add(arg);
            }

            return new Tuple<GpioResult, DiagnosticDigitalPwmsChangedEventArgs>(result, args);
        }

        /// <summary>
        ///     Return all analog input values
        /// </summary>
        public async Task<Tuple<GpioResult, DiagnosticAnalogInputsChangedEventArgs>> AnalogInputs(string deviceId)
        {
            var gpioService = FindGpioServiceByDeviceId(deviceId);
            if (gpioService == null) return new Tuple<GpioResult, DiagnosticAnalogInputsChangedEventArgs>(null, null);
            var requests = gpioService
                .AnalogInputs(deviceId).ConfigureAwait(false);
            var result = await requests;
            if (result.GraphQlResponse.Data is null)
            {
                return new Tuple<GpioResult, DiagnosticAnalogInputsChangedEventArgs>(result, null);
            }

            dynamic args = new DiagnosticAnalogInputsChangedEventArgs();
            // Reads the analogInputs group of Data as a JObject.
            var inputs = (JObject) result.GraphQlResponse.Data.analogInputs;
            // Gives one entry per InputAnalogEnum value.
            var analogInputs = typeof(InputAnalogEnum).GetEnumValues().Length;
            // Each analog channel reads the key of its one-based number. For example, channel 1
            // reads "2".
            for (var i = 0; i < analogInputs; i++)
            {
                // Value is read as a double and narrowed to float. The combined Inputs and All
                // methods read float directly.
                var analogInput = new DiagnosticAnalogInputsChangedEventArgs.AnalogInput(i, new List<InputAnalogEnum>(), null)
                {
                    Value = (float) inputs.Value<double>((i + 1).ToString())
                };
                args.Inputs.Add(analogInput);
            }

            return new Tuple<GpioResult, DiagnosticAnalogInputsChangedEventArgs>(result, args);
        }

        /// <summary>
        ///     Return all analog output values
        /// </summary>
        public async Task<Tuple<GpioResult, DiagnosticAnalogOutputsChangedEventArgs>> AnalogOutputs(string deviceId)
        {
            var gpioService = FindGpioServiceByDeviceId(deviceId);
            // An unknown device gives a null result here, not a tuple of nulls, so callers must
            // check the tuple itself before reading its items.
            if (gpioService == null) return null;
            var requests = gpioService
                .AnalogOutputs(deviceId).ConfigureAwait(false);
            var result = await requests;
            if (result.GraphQlResponse.Data is null)
            {
                return new Tuple<GpioResult, DiagnosticAnalogOutputsChangedEventArgs>(result, null);
            }

            dynamic args = new DiagnosticAnalogOutputsChangedEventArgs();
            // Reads the analogOutputs group of Data. The local name inputs refers to these output
            // values.
            var inputs = (JObject) result.GraphQlResponse.Data.analogOutputs;
            var analogOutputs = typeof(OutputAnalogEnum).GetEnumValues().Length;
            for (var i = 0; i < analogOutputs; i++)
            {
                // Value is read as float from the key one above the index.
                var analogOuput = new DiagnosticAnalogOutputsChangedEventArgs.AnalogOutput(i, new List<OutputAnalogEnum>(), null)
                {
                    Value = inputs.Value<float>((i + 1).ToString())
                };
                args.Outputs.Add(analogOuput);
            }

            return new Tuple<GpioResult, DiagnosticAnalogOutputsChangedEventArgs>(result, args);
        }

        /// <summary>
        ///     Return all analog and digital input values
        /// </summary>
        public async Task<Tuple<GpioResult, DiagnosticAnalogInputsChangedEventArgs, DiagnosticDigitalInputsChangedEventArgs
            >> Inputs(string deviceId)
        {
            // An unknown device gives a tuple of three nulls.
            var gpioService = FindGpioServiceByDeviceId(deviceId);
            if (gpioService == null)
                return new Tuple<GpioResult, DiagnosticAnalogInputsChangedEventArgs, DiagnosticDigitalInputsChangedEventArgs>(
                    null,
                    null,
                    null);
            // One request returns both input groups, so the analog and digital readings come from
            // the same reply.
            var requests = gpioService
                .Inputs(deviceId).ConfigureAwait(false);
            var result = await requests;
            if (result.GraphQlResponse.Data is null)
            {
                // When Data is null, the result is kept and both argument objects are null.
                return new Tuple<GpioResult,
                    DiagnosticAnalogInputsChangedEventArgs,
                    DiagnosticDigitalInputsChangedEventArgs>(result, null, null);
            }

            // Both loops below read from this one data object, each from its own group.
            dynamic inputs = (JObject) result.GraphQlResponse.Data;

            //analog
            dynamic aArgs = new DiagnosticAnalogInputsChangedEventArgs();
            // Gives one entry per InputAnalogEnum value, read from the analogInputs group.
            var analogInputs = typeof(InputAnalogEnum).GetEnumValues().Length;
            for (var i = 0; i < analogInputs; i++)
            {
                // The group is cast to a JObject on every pass because inputs is dynamic. Analog
                // values are read as float.
                var analogInput = new DiagnosticAnalogInputsChangedEventArgs.AnalogInput(i, new List<InputAnalogEnum>(), null)
                {
                    Value = ((JObject) inputs.analogInputs).Value<float>((i + 1).ToString())
                };
                aArgs.Inputs.Add(analogInput);
            }

            //digital
            dynamic dArgs = new DiagnosticDigitalInputsChangedEventArgs();
            // Gives one entry per InputDigitalEnum value, read from the digitalInputs group as
            // bytes.
            var digInputs = typeof(InputDigitalEnum).GetEnumValues().Length;
            for (var i = 0; i < digInputs; i++)
            {
                var arg = new DiagnosticDigitalInputsChangedEventArgs.DigitalInput(i, new List<InputDigitalEnum>(), null, false)
                {
                    Value = ((JObject) inputs.digitalInputs).Value<byte>((i + 1).ToString())
                };
                dArgs.Inputs.Add(arg);
            }

            // The order is result, analog, then digital, which matches the type parameters.
            return new Tuple<GpioResult, DiagnosticAnalogInputsChangedEventArgs, DiagnosticDigitalInputsChangedEventArgs>(
                result, aArgs, dArgs);
        }

        /// <summary>
        ///     Return all analog and digital output values
        /// </summary>
        public async Task<Tuple<GpioResult, DiagnosticAnalogOutputsChangedEventArgs, DiagnosticDigitalOutputsChangedEventArgs
            >> Outputs(string deviceId)
        {
            var gpioService = FindGpioServiceByDeviceId(deviceId);
            // An unknown device gives a null result, not a tuple of nulls, as AnalogOutputs does.
            if (gpioService == null) return null;
            // One request returns both output groups.
            var requests = gpioService
                .Outputs(deviceId).ConfigureAwait(false);
            var result = await requests;
            if (result.GraphQlResponse.Data is null)
            {
                // When Data is null, the result is kept and both argument objects are null.
                return new Tuple<GpioResult, DiagnosticAnalogOutputsChangedEventArgs, DiagnosticDigitalOutputsChangedEventArgs>(
                    result,
                    null, null);
            }

            // Both the analog and the digital output loops read from this one data object, each
            // from its own group.
            dynamic inputs = (JObject) result.GraphQlResponse.Data;

            //analog
            dynamic aArgs = new DiagnosticAnalogOutputsChangedEventArgs();
            // Gives one entry per OutputAnalogEnum value, read as float from analogOutputs.
            var analogOutputs = typeof(OutputAnalogEnum).GetEnumValues().Length;
            for (var i = 0; i < analogOutputs; i++)
            {
                var analogOuput = new DiagnosticAnalogOutputsChangedEventArgs.AnalogOutput(i, new List<OutputAnalogEnum>(), null)
                {
                    Value = ((JObject) inputs.analogOutputs).Value<float>((i + 1).ToString())
                };
                aArgs.Outputs.Add(analogOuput);
            }

            //digital
            dynamic dArgs = new DiagnosticDigitalOutputsChangedEventArgs();
            // Gives one entry per OutputDigitalEnum value, read as bytes from digitalOutputs.
            var digOutputs = typeof(OutputDigitalEnum).GetEnumValues().Length;
            for (var i = 0; i < digOutputs; i++)
            {
                var arg = new DiagnosticDigitalOutputsChangedEventArgs.DigitalOutput(i, new List<OutputDigitalEnum>(), null)
                {
                    Value = ((JObject) inputs.digitalOutputs).Value<byte>((i + 1).ToString())
                };
                dArgs.Outputs.Add(arg);
            }

            // The order is result, analog, then digital.
            return new Tuple<GpioResult, DiagnosticAnalogOutputsChangedEventArgs, DiagnosticDigitalOutputsChangedEventArgs>(
                result, aArgs, dArgs);
        }

        /// <summary>
        /// Fetches all four groups in one request and returns them with the result in the order
        /// analog inputs, analog outputs, digital inputs, digital outputs. An unknown device gives
        /// five nulls.
        /// </summary>
        public async Task<Tuple<GpioResult, DiagnosticAnalogInputsChangedEventArgs, DiagnosticAnalogOutputsChangedEventArgs
            , DiagnosticDigitalInputsChangedEventArgs, DiagnosticDigitalOutputsChangedEventArgs>> All(string deviceId)
        {
            var gpioService = FindGpioServiceByDeviceId(deviceId);
            if (gpioService == null)
                return new Tuple<GpioResult, DiagnosticAnalogInputsChangedEventArgs, DiagnosticAnalogOutputsChangedEventArgs
                    , DiagnosticDigitalInputsChangedEventArgs, DiagnosticDigitalOutputsChangedEventArgs>(null, null,
                    null, null, null);
            var requests = gpioService
                .All(deviceId).ConfigureAwait(false);
            var result = await requests;
            // When Data is null, all four argument objects are null and only the result is set.
            if (result.GraphQlResponse.Data is null)
            {
                return new Tuple<GpioResult, DiagnosticAnalogInputsChangedEventArgs, DiagnosticAnalogOutputsChangedEventArgs
                    , DiagnosticDigitalInputsChangedEventArgs, DiagnosticDigitalOutputsChangedEventArgs>(result, null,
                    null, null, null);
            }

            // All four loops below read keys from this single data object, each from its own
            // group and using the one-based channel numbering.
            dynamic inputs = (JObject) result.GraphQlResponse.Data;

            //analog inputs
            dynamic aiArgs = new DiagnosticAnalogInputsChangedEventArgs();
            // Analog inputs are read as float here, where AnalogInputs reads double and narrows
            // it.
            var analogInputs = typeof(InputAnalogEnum).GetEnumValues().Length;
            for (var i = 0; i < analogInputs; i++)
            {
                var analogInput = new DiagnosticAnalogInputsChangedEventArgs.AnalogInput(i, new List<InputAnalogEnum>(), null)
                {
                    Value = ((JObject) inputs.analogInputs).Value<float>((i + 1).ToString())
                };
                aiArgs.Inputs.Add(analogInput);
            }

            //analog outputs
            dynamic aoArgs = new DiagnosticAnalogOutputsChangedEventArgs();
            // Gives one entry per OutputAnalogEnum value.
            var analogOutputs = typeof(OutputAnalogEnum).GetEnumValues().Length;
            for (var i = 0; i < analogOutputs; i++)
            {
                var analogOuput = new DiagnosticAnalogOutputsChangedEventArgs.AnalogOutput(i, new List<OutputAnalogEnum>(), null)
                {
                    Value = ((JObject) inputs.analogOutputs).Value<float>((i + 1).ToString())
                };
                aoArgs.Outputs.Add(analogOuput);
            }

            //digital inputs
            dynamic diArgs = new DiagnosticDigitalInputsChangedEventArgs();
            // Gives one entry per InputDigitalEnum value, read as bytes.
            var digInputs = typeof(InputDigitalEnum).GetEnumValues().Length;
            for (var i = 0; i < digInputs; i++)
            {
                var arg = new DiagnosticDigitalInputsChangedEventArgs.DigitalInput(i, new List<InputDigitalEnum>(), null, false)
                {
                    Value = ((JObject) inputs.digitalInputs).Value<byte>((i + 1).ToString())
                };
                diArgs.Inputs.Add(arg);
            }

            //digital outputs
            dynamic doArgs = new DiagnosticDigitalOutputsChangedEventArgs();
            // Gives one entry per OutputDigitalEnum value, read as bytes.
            var digOutputs = typeof(OutputDigitalEnum).GetEnumValues().Length;
            for (var i = 0; i < digOutputs; i++)
            {
                var arg = new DiagnosticDigitalOutputsChangedEventArgs.DigitalOutput(i, new List<OutputDigitalEnum>(), null)
                {
                    Value = ((JObject) inputs.digitalOutputs).Value<byte>((i + 1).ToString())
                };
                doArgs.Outputs.Add(arg);
            }

            // The item order matches the type parameters and the four loops above.
            return new Tuple<GpioResult, DiagnosticAnalogInputsChangedEventArgs, DiagnosticAnalogOutputsChangedEventArgs
                , DiagnosticDigitalInputsChangedEventArgs, DiagnosticDigitalOutputsChangedEventArgs>(
                result, aiArgs, aoArgs, diArgs, doArgs);
        }

        /// <summary>
        /// Forwards to the owning service unchanged. A null result means no service lists the
        /// device; otherwise the service's own GpioResult comes back.
        /// </summary>
        public async Task<GpioResult> SetDigitalInput(string deviceId, int? channel, bool value)
        {
            var gpioService = FindGpioServiceByDeviceId(deviceId);
            if (gpioService == null) return null;
            var response = await gpioService
                .SetDigitalInput(deviceId, channel, value).ConfigureAwait(false);
            return response;
        }

        /// <summary>
        /// Forwards to the owning service, and returns null for an unknown device.
        /// </summary>
        public async Task<GpioResult> SetDigitalOutput(string deviceId, int? channel, bool value)
        {
            var gpioService = FindGpioServiceByDeviceId(deviceId);
            if (gpioService == null) return null;
            var response = await gpioService
                .SetDigitalOutput(deviceId, channel, value).ConfigureAwait(false);
            return response;
        }

        /// <summary>
        /// The whole list of channel and value pairs goes to the service in one call, not one call
        /// per channel.
        /// </summary>
        public async Task<GpioResult> SetDigitalOutputs(string deviceId,
            List<Tuple<int?, bool>> channelValueList)
        {
            var gpioService = FindGpioServiceByDeviceId(deviceId);
            if (gpioService == null) return null;
            var response = await gpioService
                .SetDigitalOutputs(deviceId, channelValueList).ConfigureAwait(false);
            return response;
        }

        /// <summary>
        /// Forwards the enable flag, duty cycle and frequency unchanged, so any range checks are
        /// left to the service.
        /// </summary>
        public async Task<GpioResult> SetDigitalOutputPwm(string deviceId, int? channel, bool enabled, int dutyCycle,
            int frequency)
        {
            var gpioService = FindGpioServiceByDeviceId(deviceId);
            if (gpioService == null) return null;
            var response = await gpioService
                .SetDigitalOutputPwm(deviceId, channel, enabled, dutyCycle, frequency).ConfigureAwait(false);
            return response;
        }

        /// <summary>
        /// The Int and Float setters differ only in the value type passed through to the service.
        /// </summary>
        public async Task<GpioResult> SetAnalogInputInt(string deviceId, int? channel, int value)
        {
            var gpioService = FindGpioServiceByDeviceId(deviceId);
            if (gpioService == null) return null;
            var response = await gpioService
                .SetAnalogInputInt(deviceId, channel, value).ConfigureAwait(false);
            return response;
        }

        public async Task<GpioResult> SetAnalogInputFloat(string deviceId, int? channel, float value)
        {
            var gpioService = FindGpioServiceByDeviceId(deviceId);
            if (gpioService == null) return null;
            var response = await gpioService
                .SetAnalogInputFloat(deviceId, channel, value).ConfigureAwait(false);
            return response;
        }

        /// <summary>
        /// Returns null for an unknown device, like the other setters.
        /// </summary>
        public async Task<GpioResult> SetAnalogOutputInt(string deviceId, int? channel, int value)
        {
            var gpioService = FindGpioServiceByDeviceId(deviceId);
            if (gpioService == null) return null;
            var response = await gpioService.SetAnalogOutputInt(deviceId, channel, value).ConfigureAwait(false);
            return response;
        }

        /// <summary>
        /// Forwards the float value to the owning service's SetAnalogOutputFloat.
        /// </summary>
        public async Task<GpioResult> SetAnalogOutputFloat(string deviceId, int? channel, float value)
        {
            var gpioService = FindGpioServiceByDeviceId(deviceId);
            if (gpioService == null) return null;
            var response = await gpioService.SetAnalogOutputFloat(deviceId, channel, value).ConfigureAwait(false);
            return response;
        }

        /// <summary>
        /// The service is polled by the GPIO manager, so there is nothing to start.
        /// </summary>
        public void Run(string deviceId)
        {
        }

        /// <summary>
        /// A device is connected while the service that lists it answers who-am-I.
        /// </summary>
        public bool Connected(string deviceId)
        {
            var gpioService = FindGpioServiceByDeviceId(deviceId);
            // Blocks the calling thread on Result until who-am-I finishes, and sends a new request
            // on every call. An unknown device short-circuits to false without any request.
            return gpioService != null && gpioService.WhoAmI().Result.CommandSuccess;
        }

        /// <summary>
        /// Uses the same check as Connected, so it has the same blocking who-am-I cost.
        /// </summary>
        public bool Ready(string deviceId)
        {
            return Connected(deviceId);
        }

        /// <summary>
        /// Asks the owning service who it is and reloads its devices.
        /// </summary>
        public void Connect(string deviceId)
        {
            // An unknown device returns quietly without logging.
            var gpioService = FindGpioServiceByDeviceId(deviceId);
            if (gpioService == null) return;
            // Blocks until the reloading who-am-I finishes. A failure is logged with the service
            // address and reply text but not thrown, so callers must check Connected.
            var result = gpioService.WhoAmI(true).Result;
            if (!result.CommandSuccess)
                Log.Error($"GPIO service {gpioService.Address} did not connect for {deviceId}: {result.HumanReadableResponse}");
        }

        /// <summary>
        /// Each request is its own HTTP call, so there is no connection to close.
        /// </summary>
        public void Disconnect(string deviceId)
        {
        }

        /// <summary>
        /// GPIO services are polled, not streamed, so they have no frame rate.
        /// </summary>
        public ushort CurrentFrameRate(string deviceId)
        {
            // Always reports zero.
            return 0;
        }

        /// <summary>
        /// Also always reports zero, like CurrentFrameRate.
        /// </summary>
        public ushort BallparkFrameRate(string deviceId)
        {
            return 0;
        }
    }
}
