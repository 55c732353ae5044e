using GraphQL;
using BioAssemblyBot.Core.Gpio;
using log4net;
using Newtonsoft.Json;
using BioAssemblyBot.Core.Gpio.Diagnostic;
using BioAssemblyBot.Core;
using BioAssemblyBot.Core.Calibration.Gpio;
using System;

namespace BioAssemblyBot.Core.Gpio.GraphQL
{
    public partial class GpioServiceController : IGpioServiceController
    {
        public async System.Threading.Tasks.Task<System.Tuple<GpioResult, DiagnosticDigitalOutputsChangedEventArgs>> GetDigitalOutputSignal(string name)
        {
            GpioService gpioService = FindGpioServiceByDeviceId(name);
            if (gpioService == null)
                return new System.Tuple<GpioResult, DiagnosticDigitalOutputsChangedEventArgs>(
                    new GpioResult(false, $"{name}: Cannot Read because it is not defined."),
                    new DiagnosticDigitalOutputsChangedEventArgs()
                    );
            string json = $"{{getDigitalOutputSignal (name: \"{name}\")}}";
            try
            {
                var result = await gpioService.Client.SendQueryAsync<object>(new GraphQLRequest { Query = json });
                if ((result.Data as dynamic).data.getDigitalOutputSignal.Count == 1)
                {
                    dynamic signals = (result.Data as dynamic).data.getDigitalOutputSignal[0].signals;
                    dynamic count = signals.Count;
                    DiagnosticDigitalOutputsChangedEventArgs e = new DiagnosticDigitalOutputsChangedEventArgs();
                    for (int i = 0; i < count; i++)
                    {
                        dynamic json_Value = signals[i];
                        int channel = (int)json_Value.channel;

                        BioAssemblyBot.Core.Calibration.Gpio.GpioService gpio = _calibration.Gpio.GetServiceByAddress(gpioService.Address);
                        DiagnosticDigitalOutputsChangedEventArgs.DigitalOutput item = new DiagnosticDigitalOutputsChangedEventArgs.DigitalOutput(channel, gpio.GetOutputDigitalEnumsFromChannelNumber(channel), DateTime.Parse(json_Value.lastChanged.ToString()));
                        item.Value = (int)json_Value.value;
                        e.Outputs.Add(item);
                    }
                    return new System.Tuple<GpioResult, DiagnosticDigitalOutputsChangedEventArgs>(
                    new GpioResult(true, string.Empty),
                    e
                        );
                }
            }
            catch (Exception ex)
            {
                string exception = $"For:\r\n{name}\r\nPossible Exception:\r\n{ex.Data}\r\nStackTrace:\r\n{ex.StackTrace}\r\n" +
                    $"Message:\r\n{ex.Message}\r\nInnerException:\r\n{ex.InnerException}\r\n" +
                    $"JSON: {json}";
                Log.Error(exception);
                return new System.Tuple<GpioResult, DiagnosticDigitalOutputsChangedEventArgs>(
                    new GpioResult(false, $"Contact WASP Manufacturing Support.\r\nInformation Set To Log File.\r\nFailed To Get Digital Output Signals From {name}."),
                    new DiagnosticDigitalOutputsChangedEventArgs()
                    );
            }
            return new System.Tuple<GpioResult, DiagnosticDigitalOutputsChangedEventArgs>(
                    new GpioResult(false, $"Contact WASP Manufacturing Support.\r\nInformation Set To Log File.\r\nFailed To Get Digital Output Signals From {name}."),
                    new DiagnosticDigitalOutputsChangedEventArgs()
                    );
        }
    }
}
