/*
 * Lists GPIO pin states from the JSON pins field; the list may be null.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace CALBETOR.SingleCellDispense.Core.Models.Responses
{
    public class ValvePinsStateResponse
    {
        [JsonProperty("pins")]
        public List<DigitalGPIOPin>? Pins { get; set; }
    }
}
