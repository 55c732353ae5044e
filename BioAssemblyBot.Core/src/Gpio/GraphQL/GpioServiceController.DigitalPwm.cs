using BioAssemblyBot.Core.Calibration.Gpio;
using BioAssemblyBot.Tools.Pipette;
using GraphQL;
using log4net;
using Newtonsoft.Json.Linq;
using System;
using System.Threading.Tasks;
using Calbetor.Hardware;
using System.Linq.Expressions;
using BioAssemblyBot.Core.Gpio.Diagnostic;
using static BioAssemblyBot.Core.Gpio.Diagnostic.DiagnosticDigitalPwmsChangedEventArgs;

namespace BioAssemblyBot.Core.Gpio.GraphQL
{
    public partial class GpioServiceController : IGpioServiceController
    {
        #region <methods>

        /// <summary>
        /// Gets the digital PWMs from the GPIO service.
        /// </summary>
        /// <param name="name">The name of the GPIO service to query.</param>
        /// <returns>A Task that when completed, returns the PWMs as a tuple.</returns>
        public async Task<Tuple<GpioResult, DiagnosticDigitalPwmsChangedEventArgs>> GetDigitalPwmAsync(string name)
        {
            var service = FindGpioServiceByDeviceId(name);
            if (service == null)
            {
                return new Tuple<GpioResult, DiagnosticDigitalPwmsChangedEventArgs>(
                    item1: new GpioResult(passed: false, reason: $"{name} not a valid GPIO Service."),
                    item2: new DiagnosticDigitalPwmsChangedEventArgs()
                    );
            }

            var query = $@"query {{ pwms(name: ""{name}"") }}";
            try
            {
                var response = await service.Client.SendQueryAsync<object>(new GraphQLRequest { Query = query });
                dynamic data = response.Data;

                if (data.pwms.services.Count == 1)
                {
                    var pwms = data.pwms.services[0].channels;
                    var count = pwms.Count;

                    var returnValue = new DiagnosticDigitalPwmsChangedEventArgs();
                    for (int i = 0; i < count; i++)
                    {
                        var item = pwms[i];
                        var channel = (int)item.channel;
                        var gpioService = _calibration.Gpio.GetServiceByAddress(service.Address);
                        DiagnosticDigitalPwmsChangedEventArgs.DigitalPwm digitalPwm = new DigitalPwm(
                            channel,
                            gpioService.GetOutputDigitalEnumsFromChannelNumber(channel),
                            DateTime.Parse(item.timestamp.ToString()));
                        digitalPwm.Enabled = bool.Parse(item.state.enabled.ToString().ToLower());
                        digitalPwm.DutyCycle = (int)item.state.dutyCycle;
                        digitalPwm.Frequency = (int)item.state.frequency;
                        returnValue.Pwms.Add(digitalPwm);
                    }
                    return new Tuple<GpioResult, DiagnosticDigitalPwmsChangedEventArgs>(
                        item1: new GpioResult(passed: true, reason: string.Empty),
                        item2: returnValue);
                }
            }
            catch (Exception ex)
            {
                var msg = $"Exception encountered getting diagnostic pwms. name={name} Data={ex.Data} trace={ex.StackTrace} message={ex.Message} innerex={ex.InnerException} query={query}";
                Log.Error(msg);

                return new Tuple<GpioResult, DiagnosticDigitalPwmsChangedEventArgs>(
                    item1: new GpioResult(passed: false, reason: $"Exception encountered getting diagnostic {name} pwms."),
                    item2: new DiagnosticDigitalPwmsChangedEventArgs());
            }
            return new Tuple<GpioResult, DiagnosticDigitalPwmsChangedEventArgs>(
                item1: new GpioResult(passed: false, reason: $"Error encountered getting diagnostic {name} pwms."),
                item2: new DiagnosticDigitalPwmsChangedEventArgs());
        }

        #endregion
    }
}
