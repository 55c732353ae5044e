/*
 * Link to a detection image, with its expiration held as a long. DispenseEventResponse carries a
 * list of these, and the empty constructor supports deserialization.
 */
using Newtonsoft.Json;

namespace CALBETOR.SingleCellDispense.Core.Models
{
    public class SingleCellDetectionImageResource
    {
        public SingleCellDetectionImageResource()
        {
        }

        public SingleCellDetectionImageResource(long expiration, string uRL)
        {
            Expiration = expiration;
            URL = uRL;
        }

        [JsonProperty("expiration")]
        public long Expiration { get; set; }

        [JsonProperty("url")]
        public string URL { get; set; }
    }
}
