/*
 * Turns a JSON configuration object into a concrete motor controller device wherever a property is
 * typed as IMotorControllerDevice. ReadJson reads Manufacturer, Model, an optional
 * CommunicationRequested and UniqueIdentifier, and lowercases them. It then parses the identifier
 * to a byte and picks a Zaber, Pololu or mock driver by manufacturer and by a substring of the
 * model. Any failure while building the device is logged and rethrown, wrapped in a plain
 * Exception whose message names the manufacturer, model and id. Writing is left to Json.NET's
 * default serialization.
 */
using Calbetor.Hardware.MotorController.Devices;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using Calbetor.Hardware.MotorController.Devices.Pololu.Models.Maestro;
using Calbetor.Hardware.MotorController.Devices.Zaber.Models;

namespace Calbetor.Hardware.MotorController
{
    public class MotorControllerDeviceConverter : JsonConverter
    {
        /// <summary>
        /// Returning false makes Json.NET skip this converter on output and serialize the concrete
        /// device normally, so WriteJson is not expected to run.
        /// </summary>
        public override bool CanWrite
        {
            get { return false; }
        }

        public override bool CanRead
        {
            get { return true; }
        }
        /// <summary>
        /// Matches only the interface type itself, so concrete device classes are not routed back
        /// through this converter.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(IMotorControllerDevice);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new InvalidOperationException("Use default serialization.");
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var jsonMotorControllerConfiguration = JObject.Load(reader);

            IMotorControllerDevice motorControllerDevice = null;

            // Manufacturer, Model and UniqueIdentifier must be present, since ToString is called
            // on each without a null check; lowercasing makes the later matches case-insensitive,
            // so "Zaber" becomes "zaber".
            var manufacturer = jsonMotorControllerConfiguration["Manufacturer"].ToString().ToLower();
            var model = jsonMotorControllerConfiguration["Model"].ToString().ToLower();
            // CommunicationRequested is optional; when it is missing, null flows through and the
            // device constructors without a communication argument are chosen.
            var communicationRequested = jsonMotorControllerConfiguration["CommunicationRequested"]?.ToString()?.ToLower();
            var requestedUniqueIdentifier = jsonMotorControllerConfiguration["UniqueIdentifier"].ToString().ToLower();
            // The identifier must fit a byte: "7" gives 7, while "256" or "-1" fails. This check
            // sits outside the try, so its exception reaches the caller unwrapped.
            if (!byte.TryParse(requestedUniqueIdentifier, out var motorControllerId))
            {
                throw new NotSupportedException($"Cannot parse requested UniqueIdentifier of {requestedUniqueIdentifier} in config - must be [0-255]");
            }

            string errorMessage = string.Empty;
            
            try
            {
                // DeviceConfiguration is optional, and when it is absent the drivers receive its defaults.
                var deviceConfiguration=jsonMotorControllerConfiguration["DeviceConfiguration"]?.ToObject<MotorControllerDeviceConfiguration>() ?? new MotorControllerDeviceConfiguration();
                
                switch (manufacturer)
                {
                    case "zaber":
                        // The match uses Contains rather than equality, so any model text holding
                        // x-glp-e, such as a longer part name, selects this driver.
                        if (model.Contains("x-glp-e"))
                        {
                            motorControllerDevice = string.IsNullOrWhiteSpace(communicationRequested)
                                ? new X_GLP_E(deviceConfiguration, motorControllerId)
                                : new X_GLP_E(communicationRequested, deviceConfiguration, motorControllerId);
                        }
                        else
                        {
                            errorMessage=$"Unrecognized {manufacturer} device: {model}.  Only x-glp-e is currently supported.";
                        }
                        break;
                    case "pololu":
                        if (model.Contains("micro-maestro-6"))
                        {
                            motorControllerDevice = string.IsNullOrWhiteSpace(communicationRequested)
                                ? new MicroMaestro6(deviceConfiguration, motorControllerId)
                                : new MicroMaestro6(communicationRequested, deviceConfiguration, motorControllerId);
                        }
                        else if (model.Contains("mini-maestro-18"))
                        {
                            motorControllerDevice= string.IsNullOrWhiteSpace(communicationRequested)
                                ? new MiniMaestro18(deviceConfiguration, motorControllerId)
                                : new MiniMaestro18(communicationRequested, deviceConfiguration, motorControllerId);
                        }
                        else
                        {
                            errorMessage=$"Unrecognized {manufacturer} device: {model}.  Only {manufacturer} micro-maestro-6 and {manufacturer} mini-maestro-18 is currently supported.";
                        }
                        // The Pololu branch throws here, while the Zaber branch's unknown-model
                        // message is thrown by the check after the switch.
                        if (errorMessage != string.Empty)
                        {
                            _log.Error(errorMessage);
                            throw new NotSupportedException(errorMessage);
                        }

                        break;
                    //Use for testing; simulates a device with 8 axes with no external dependencies.
                    case "mock":
                        motorControllerDevice = new MockMotorController(motorControllerId);
                        break;
                    default:
                        errorMessage = $"No devices of manufacturer {manufacturer}, model {model} are currently implemented; please contact Technical Support.";
                        _log.Error(errorMessage);
                        // Like every exception thrown in this try, it is caught below and replaced
                        // by a plain Exception, so callers see the generic type with this one as
                        // InnerException.
                        throw new NotImplementedException(errorMessage);
                }

                if (errorMessage != string.Empty)
                {
                    _log.Error(errorMessage);
                    throw new NotSupportedException(errorMessage);
                }
            }
            catch (Exception e)
            {
                // The message is logged a second time here together with the underlying error, and
                // the original exception is kept as the inner exception.
                errorMessage=
                $"Unable to instantiate motor controller device for ({manufacturer} {model} {motorControllerId}) device in configuration file";
                _log.Error(errorMessage);
                _log.Error($"Core error on instantiation was {e.Message} {e.InnerException} {e.StackTrace}");
                throw new Exception(errorMessage, e);
            }

            // Each branch that leaves the try without throwing has assigned a newly constructed
            // device, so the throw below is reached only if that stops holding.
            if (motorControllerDevice!=null)
            {
                return motorControllerDevice;
            }

            errorMessage
                = "Device cannot be instantiated; this should never occur; please contact Technical Support.";
            _log.Error(errorMessage);
            throw new Exception(errorMessage);
        }

        /// <summary>
        /// Static logger shared by all converter instances.
        /// </summary>
        private static readonly ILog _log = LogManager.GetLogger(typeof(MotorControllerDeviceConverter));
    }
}
