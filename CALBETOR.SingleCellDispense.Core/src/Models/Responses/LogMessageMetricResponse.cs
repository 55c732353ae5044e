/*
 * Wraps log message entries from the JSON entries field; a reply lacking that field leaves the
 * initial empty list.
 */
using CALBETOR.SingleCellDispense.Core.Models.Metrics;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace CALBETOR.SingleCellDispense.Core.Models.Responses
{
    public class LogMessageMetricResponse
    {
        [JsonProperty("entries")]
        public List<LogMessageEntry> Entries { get; set; } = new List<LogMessageEntry>();
    }
}
