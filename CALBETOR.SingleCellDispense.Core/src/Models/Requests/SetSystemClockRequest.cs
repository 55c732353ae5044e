using System;
using Newtonsoft.Json;

namespace CALBETOR.SingleCellDispense.Core.Models.Requests
{
    /// <summary>
    /// Carries the time the host clock should be set to.
    /// </summary>
    public class SetSystemClockRequest
    {
        /// <summary>
        /// Sets the system time to the provided value.
        /// </summary>
        [JsonProperty("clock")]
        public DateTime Clock { get; set; }
    }
}
