using Newtonsoft.Json;

namespace Calbetor.Hardware.MotorController.Devices
{
    /// <summary>
    /// Exposes motor controller parameters read from the configuration file
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class MotorControllerDeviceConfiguration
    {
        [JsonProperty]
        public int SendDelay { get; set; }

        /// <summary>
        /// Defaults to 500 when the configuration omits it. SendDelay defaults to 0.
        /// </summary>
        [JsonProperty]
        public int CommandTimeout { get; set; } = 500;
    }
}
