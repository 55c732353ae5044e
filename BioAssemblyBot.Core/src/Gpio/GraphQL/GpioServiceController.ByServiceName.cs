using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using BioAssemblyBot.Core.Gpio.Diagnostic;
using GraphQL;
using Newtonsoft.Json;
using log4net;

namespace BioAssemblyBot.Core.Gpio.GraphQL
{
    public partial class GpioServiceController : IGpioServiceController
    {
        public async Task<GpioResult> Enabled(string gpioName)
        {
            GpioResult gpioResult = new GpioResult();
            string graphQLQuery = _gpioEnabledQuery;
            try
            {
                                GraphQLRequest graphQLRequest = new GraphQLRequest
                {
                    Query = graphQLQuery
                };

                GraphQLResponse<dynamic> graphQLResponse = 
                    await GetGpioService(gpioName).Client.SendQueryAsync<dynamic>(graphQLRequest);

                gpioResult = new GpioResult(graphQLResponse.Data.GpioControllerResponse.GpioService.Enabled, string.Empty);
            }
            catch (Exception ex)
            {
                ErrorLog.Error($"catch Exception \r\n Data: {ex.Data} \r\n StackTrace: {ex.StackTrace} \r\n Message {ex.Message} \r\n InnerException: {ex.InnerException} \r\n GraphQLQuery {graphQLQuery}");
            }

            return gpioResult;
        }

        public async Task<GpioResult> SetAnalogOutput(string gpioName, int? analogPin, bool analogOnOff, float value)
        {
            GpioResult gpioResult = new GpioResult();

            if (GetGpioService(gpioName) == null)
            {
                gpioResult = new GpioResult(false, $"{gpioName}. 'gpio' not found.");
                return gpioResult;
            }

            string graphQLQuery = $@"mutation {{gpioSetAnalogOutput(gpioName: ""{gpioName}"", analogPin: {analogPin}, value: {value.ToString(CultureInfo.InvariantCulture)}){{gpioControllerResponse{{responseMessage
                                  responseValue}}}}}}";
            try
            {
                GraphQLRequest graphQLRequest = new GraphQLRequest
                {
                    Query = graphQLQuery
                };

                GraphQLResponse<dynamic> graphQLResponse = 
                    await GetGpioService(gpioName).Client.SendQueryAsync<dynamic>(graphQLRequest);

                bool isSuccessful = (bool)graphQLResponse.Data.gpioSetAnalogOutput.gpioControllerResponse.responseValue;
                gpioResult = new GpioResult(isSuccessful, string.Empty);
            }
            catch (Exception ex)
            {
                ErrorLog.Error($"Failed to set gpio {gpioName} analog output to {value} \r\n catch Exception \r\n Data: {ex.Data} \r\n StackTrace: {ex.StackTrace} \r\n Message {ex.Message} \r\n InnerException: {ex.InnerException} \r\n GraphQLQuery {graphQLQuery}");
                gpioResult = new GpioResult(false, $"Failed to set gpio {gpioName} analog output to {value}");
            }

            return gpioResult;
        }

        public async Task<GpioResult> SetDigitalOutputs(string gpioName, List<Tuple<int?, bool>> digitalPinOutputs)
        {
            GpioService gpioService = GetGpioService(gpioName);
            if (gpioService == null)
                return new GpioResult(false, $"{gpioName}. 'gpio' not found.");

            var result = await gpioService.SetDigitalOutputs(gpioName, digitalPinOutputs);
            return result.CommandSuccess ? new GpioResult(true, "Success") : result;
        }

        public async Task<Tuple<GpioResult, DiagnosticAnalogOutputsChangedEventArgs, DiagnosticDigitalOutputsChangedEventArgs>> Outputs(string gpioName)
        {
            Tuple<GpioResult, DiagnosticAnalogOutputsChangedEventArgs> analogOutputsResult = await AnalogOutputs(gpioName).ConfigureAwait(continueOnCapturedContext: true);
            Tuple<GpioResult, DiagnosticDigitalOutputsChangedEventArgs> digitalOutputsResult = await DigitalOutputs(gpioName).ConfigureAwait(continueOnCapturedContext: true);

            GpioResult gpioResult = new GpioResult(true,string.Empty);
            if (!analogOutputsResult.Item1.CommandSuccess && !digitalOutputsResult.Item1.CommandSuccess)
            {
                gpioResult = new GpioResult(false, analogOutputsResult.Item1.HumanReadableResponse + Environment.NewLine + digitalOutputsResult.Item1.HumanReadableResponse);
            }
            else if (!analogOutputsResult.Item1.CommandSuccess)
            {
                gpioResult = analogOutputsResult.Item1;
            }
            else if (!digitalOutputsResult.Item1.CommandSuccess)
            {
                gpioResult = digitalOutputsResult.Item1;
            }

            return new Tuple<GpioResult, DiagnosticAnalogOutputsChangedEventArgs, DiagnosticDigitalOutputsChangedEventArgs>(gpioResult, analogOutputsResult.Item2, digitalOutputsResult.Item2);
        }

        public async Task<Tuple<GpioResult, DiagnosticAnalogInputsChangedEventArgs, DiagnosticAnalogOutputsChangedEventArgs, DiagnosticDigitalInputsChangedEventArgs, DiagnosticDigitalOutputsChangedEventArgs>> InputsOutputs(string gpioName)
        {
            Tuple<GpioResult, DiagnosticAnalogInputsChangedEventArgs, DiagnosticDigitalInputsChangedEventArgs> inputsResult = await Inputs(gpioName).ConfigureAwait(continueOnCapturedContext: true);
            Tuple<GpioResult, DiagnosticAnalogOutputsChangedEventArgs, DiagnosticDigitalOutputsChangedEventArgs> outputsResult = await Outputs(gpioName).ConfigureAwait(continueOnCapturedContext: true);

            GpioResult gpioResult = new GpioResult(true, string.Empty);
            if (!inputsResult.Item1.CommandSuccess && !outputsResult.Item1.CommandSuccess)
            {
                gpioResult = new GpioResult(false, inputsResult.Item1.HumanReadableResponse + Environment.NewLine + outputsResult.Item1.HumanReadableResponse);
            }
            else if (!inputsResult.Item1.CommandSuccess)
            {
                gpioResult = inputsResult.Item1;
            }
            else if (!outputsResult.Item1.CommandSuccess)
            {
                gpioResult = outputsResult.Item1;
            }

            return new Tuple<GpioResult, DiagnosticAnalogInputsChangedEventArgs, DiagnosticAnalogOutputsChangedEventArgs, DiagnosticDigitalInputsChangedEventArgs, DiagnosticDigitalOutputsChangedEventArgs>(gpioResult, inputsResult.Item2, outputsResult.Item2, inputsResult.Item3, outputsResult.Item3);
        }

        public async Task<Tuple<GpioResult, DiagnosticDigitalInputsChangedEventArgs>> InputsDigital(string gpioName)
        {

            string graphQLQuery = @"{gpioService {digitalInputs {  digitalPinInputs { digitalPin digitalOn }}}}";

            try
            {
                GraphQLRequest graphQLRequest = new GraphQLRequest
                {
                    Query = graphQLQuery
                };

                GraphQLResponse<dynamic> graphQLResponse = await GetGpioService(gpioName).Client.SendQueryAsync<dynamic>(graphQLRequest).ConfigureAwait(continueOnCapturedContext: false);

                string jsonString = graphQLResponse.Data.ToString();

                DiagnosticDigitalInputsChangedEventArgs digitalInputsEventArgs = JsonConvert.DeserializeObject<DiagnosticDigitalInputsChangedEventArgs>(jsonString);

                return new Tuple<GpioResult, DiagnosticDigitalInputsChangedEventArgs>(new GpioResult(true, string.Empty), digitalInputsEventArgs);
            }
            catch (Exception ex)
            {
                ErrorLog.Error($"catch Exception \r\n Data: {ex.Data} \r\n StackTrace: {ex.StackTrace} \r\n Message {ex.Message} \r\n InnerException: {ex.InnerException} \r\n GraphQLQuery {graphQLQuery}");
            }

            return new Tuple<GpioResult, DiagnosticDigitalInputsChangedEventArgs>(new GpioResult(false, string.Format("Failed to graphql query {0}", graphQLQuery)), null);
        }

        public async Task<Tuple<GpioResult, DiagnosticDigitalPwmsChangedEventArgs>> DigitalPwmOutputs(string gpioName)
        {
            GpioService gpioService = GetGpioService(gpioName);
            if (gpioService == null)
                return new Tuple<GpioResult, DiagnosticDigitalPwmsChangedEventArgs>(new GpioResult(false, $"{gpioName}. 'gpio' not found."), null);

            string graphQLQuery = @"{gpioService {digitalPwmOutputs {  digitalPinPwmOutputs { digitalPin onPeriodMilliSeconds onOff }}}}";

            try
            {
                GraphQLRequest graphQLRequest = new GraphQLRequest
                {
                    Query = graphQLQuery
                };

                GraphQLResponse<dynamic> graphQLResponse = await gpioService.Client.SendQueryAsync<dynamic>(graphQLRequest).ConfigureAwait(continueOnCapturedContext: false);

                string jsonString = graphQLResponse.Data.ToString();

                DiagnosticDigitalPwmsChangedEventArgs digitalPwmOutputsEventArgs = JsonConvert.DeserializeObject<DiagnosticDigitalPwmsChangedEventArgs>(jsonString);

                return new Tuple<GpioResult, DiagnosticDigitalPwmsChangedEventArgs>(new GpioResult(true, string.Empty), digitalPwmOutputsEventArgs);
            }
            catch (Exception ex)
            {
                ErrorLog.Error($"catch Exception \r\n Data: {ex.Data} \r\n StackTrace: {ex.StackTrace} \r\n Message {ex.Message} \r\n InnerException: {ex.InnerException} \r\n GraphQLQuery {graphQLQuery}");
            }

            return new Tuple<GpioResult, DiagnosticDigitalPwmsChangedEventArgs>(new GpioResult(false, string.Format("Failed to graphql query {0}", graphQLQuery)), null);
        }
    }
}
