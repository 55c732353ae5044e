/*
 * Request giving an aspiration duration in seconds as a double.
 */
using Newtonsoft.Json;

namespace CALBETOR.SingleCellDispense.Core.Models.Requests
{
    public class AspirateRequest
    {
        [JsonProperty("seconds")]
        public double Seconds { get; set; }
    }
}
