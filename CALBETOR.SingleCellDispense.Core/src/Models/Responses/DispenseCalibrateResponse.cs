/*
 * Response wrapping ImpedanceRangeDiscoveryResults. Its constructor does the binning, so the
 * results arrive already computed.
 */
using Newtonsoft.Json;

namespace CALBETOR.SingleCellDispense.Core.Models.Responses
{
    public class DispenseCalibrateResponse
    {
        public DispenseCalibrateResponse() {}
        public DispenseCalibrateResponse(ImpedanceRangeDiscoveryResults results)
        {
            Results = results;
        }

        [JsonProperty("results")]
        public ImpedanceRangeDiscoveryResults Results { get; set; }
    }
}
