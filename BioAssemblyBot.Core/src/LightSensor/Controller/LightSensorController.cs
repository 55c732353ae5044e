/*
 * Talks to one light sensor's GraphQL service over HTTP. The constructor looks up the sensor's
 * address and port in the read-only calibration values and builds a single client that every query
 * reuses. Each query aliases its result field as "sensor_" plus the identifier, and the response
 * is read back under that same key. The blocking wrappers wait on the async versions.
 * ReadIrradiance logs any failure and returns null, while GetParameters lets the exception reach
 * the caller.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using BioAssemblyBot.Core.Calibration;
using GraphQL;
using GraphQL.Client.Http;
using GraphQL.Client.Serializer.Newtonsoft;
using log4net;

namespace BioAssemblyBot.Core.LightSensor.Controller
{
    public class LightSensorController
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly CalibrationValues _calibrationValues;
        private string _serviceAddress;
        private int _servicePort;
        private readonly string _identifier;
        private GraphQLHttpClient _client;

        public LightSensorController(string sensorIdentifier)
        {
            _calibrationValues = CalibrationValues.GetReadOnly();
            // If no sensor matches the identifier, FirstOrDefault yields null and the next line
            // throws.
            var lightSensorHardwareCalibration = _calibrationValues.LightSensor.LightSensors.FirstOrDefault(x => x.LightSensorId == sensorIdentifier);
            _serviceAddress = lightSensorHardwareCalibration.ServiceAddress;
            _servicePort = lightSensorHardwareCalibration.ServicePort;
            _identifier = sensorIdentifier;
            _client = new GraphQLHttpClient($"http://{_serviceAddress}:{_servicePort}/graphql", new NewtonsoftJsonSerializer());
        }

        public string Id => _identifier;

        public float? ReadIrradiance()
        {
            float? value = null;
            try
            {
                var task = ReadIrradianceAsync();
                // Wait wraps a failure from the async method in an AggregateException, which the
                // catch below logs.
                task.Wait();
                value = task.Result;
            }
            catch(Exception ex)
            {
                Log.Error($"Exception: {ex.Message}, Data: {ex.Data}, InnerException: {ex.InnerException}, Source: {ex.Source}");
            }
            return value;
        }

        public async Task<float> ReadIrradianceAsync()
        {
            var query = @"query {sensor_" + Id + @": read(includeHistoric: false)}";
            try
            {
                var request = new GraphQLRequest { Query = query };
                var result = await _client.SendQueryAsync<dynamic>(request, default);
                // Only the first result's Value is used; the dynamic value is converted to float
                // on return.
                return result.Data["sensor_" + Id].results[0].Value;
            }
            catch (Exception ex)
            {
                Log.Error($"Failed to read sensor: {ex.Message}");
                // The original exception is kept as the inner exception.
                throw new Exception($"Failed to read sensor: {ex.Message}", ex);
            }
        }

        public LightSensorParameters GetParameters()
        {
            return GetParametersAsync().Result;
        }

        private async Task<LightSensorParameters> GetParametersAsync()
        {
            var parameterName = @"get_parameter";
            var query = @"query {sensor_" + Id + @": " + parameterName + @"}";
            try
            {
                var request = new GraphQLRequest { Query = query };
                var result = await _client.SendQueryAsync<dynamic>(request, default);
                // Min and Max come only from the first item of the first result.
                dynamic x = result.Data["sensor_" + Id].results[0].parameter.items[0].values.Min;
                dynamic y = result.Data["sensor_" + Id].results[0].parameter.items[0].values.Max;
                // RemainingHours is fixed at 100 rather than read from the service.
                LightSensorParameters parameters = new LightSensorParameters
                {
                    RemainingHours = 100,
                    MinIrradiance = x,
                    MaxIrradiance = y
                };
                return parameters;
            }
            catch (Exception ex)
            {
                Log.Error($"Failed to read sensor: {ex.Message}");
                throw ex;
            }
        }
    }
}
