using Newtonsoft.Json;

namespace CALBETOR.SingleCellDispense.Core.Models.Responses.Color
{
    /// <summary>
    /// Represents the response from a SetColor request.
    /// </summary>
    public class SetColorResponse 
    {
        /// <summary>
        /// Gets or sets a value indicating whether color detection is enabled.
        /// </summary>
        [JsonProperty("enabled")]
        public bool Enabled { get; set; }
    }
}
