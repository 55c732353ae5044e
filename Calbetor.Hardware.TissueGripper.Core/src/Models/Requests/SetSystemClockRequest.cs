/*
 * JSON request body carrying a DateTime under the key clock.
 */
using Newtonsoft.Json;
using System;

namespace Calbetor.Hardware.TissueGripper.Core.Models.Requests
{
    public class SetSystemClockRequest
    {
        [JsonProperty("clock")]
        public DateTime Clock { get; set; }
    }
}
