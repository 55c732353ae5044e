using Newtonsoft.Json;

namespace Calbetor.Hardware.TissueGripper.Core.Models
{
    /// <summary>
    /// Serialized as a number by default, so the order of members is part of the wire format.
    /// </summary>
    public enum PumpRotationalDirection
    {
        CLOCKWISE,
        COUNTERCLOCKWISE
    }
}

namespace Calbetor.Hardware.TissueGripper.Core.Models.Requests
{
    /// <summary>
    /// Nothing in this class checks any range; the receiving service must enforce them.
    /// </summary>
    public class RunPumpRequest
    {
        /// <summary>
        /// Pumping intensity. Actual pump voltage, will be in a range of [0-24].
        /// </summary>
        [JsonProperty("dutyCycle")]
        public double DutyCycle { get; set; }

        /// <summary>
        /// Cycles per second.
        /// </summary>
        [JsonProperty("frequency")]
        public int Frequency { get; set; }

        /// <summary>
        /// Duration in seconds
        /// </summary>
        [JsonProperty("duration")]
        public int Duration { get; set; }

        /// <summary>
        /// Clockwise is 0 on the wire, and it is also what an omitted field defaults to.
        /// </summary>
        [JsonProperty("direction")]
        public PumpRotationalDirection Direction { get; set; }
    }
}
