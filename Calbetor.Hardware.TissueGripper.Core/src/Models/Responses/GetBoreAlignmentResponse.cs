using Newtonsoft.Json;

namespace Calbetor.Hardware.TissueGripper.Core.Models.Responses
{
    /// <summary>
    /// Newtonsoft writes a byte array as a base64 string, so ImageData is null when the request
    /// asked for no image.
    /// </summary>
    public class GetBoreAlignmentResponse
    {
        /// <summary>
        /// The returned, processed image of the bore. Byte array representation of an image.
        /// </summary>
        [JsonProperty("imageData")]
        public byte[] ImageData { get; set; }

        /// <summary>
        /// Object of bore analysis.
        /// </summary>
        [JsonProperty("results")]
        public BoreAlignmentResults Results { get; set; }
    }
}
