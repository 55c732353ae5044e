using Newtonsoft.Json;

namespace Calbetor.Hardware.TissueGripper.Core.Models.Requests
{
    /// <summary>
    /// False leaves the stream running but skips the inference processing.
    /// </summary>
    public class SetCameraProcessStatusRequest
    {
        /// <summary>
        /// Inference tool process state. True for active, false for tool bypass.
        /// </summary>
        [JsonProperty("process")]
        public bool Process { get; set; }
    }
}
