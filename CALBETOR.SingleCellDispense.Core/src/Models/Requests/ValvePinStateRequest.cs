/*
 * Request wrapping one DigitalGPIOPin with its number and position.
 */
using Newtonsoft.Json;

namespace CALBETOR.SingleCellDispense.Core.Models.Requests
{
    public class ValvePinStateRequest
    {
        [JsonProperty("pinState")]
        public DigitalGPIOPin PinState { get; set; }
    }
}
