/*
 * JSON request body carrying a single stream on/off flag under the key stream.
 */
using Newtonsoft.Json;

namespace Calbetor.Hardware.TissueGripper.Core.Models.Requests
{
    public class SetCameraStreamStatusRequest
    {
        [JsonProperty("stream")]
        public bool Stream { get; set; }
    }
}
