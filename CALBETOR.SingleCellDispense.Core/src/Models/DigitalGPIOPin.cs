/*
 * Serializable pair of a GPIO pin number and its DigitalPinPosition, sent inside
 * ValvePinStateRequest.
 */
using Newtonsoft.Json;

namespace CALBETOR.SingleCellDispense.Core.Models
{
    public class DigitalGPIOPin
    {
        [JsonProperty("number")]
        public int Number { get; set; }

        [JsonProperty("position")]
        public DigitalPinPosition Position { get; set; }
    }
}
