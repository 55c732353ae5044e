/*
 * JSON response wrapping one CameraStreamInfo under the key stream.
 */
using Newtonsoft.Json;

namespace Calbetor.Hardware.TissueGripper.Core.Models.Responses
{
    public class GetCameraStatusResponse
    {
        [JsonProperty("stream")]
        public CameraStreamInfo Stream { get; set; }
    }
}
