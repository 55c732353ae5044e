/*
 * Lists aspirate failure reasons; every failure besides Unknown carries a Description text, and
 * Unknown, being zero, is the default value.
 */
using System;
using System.ComponentModel;

namespace CALBETOR.SingleCellDispense.Core.Models.Responses
{
    public enum AspirateFailureType
    {
        Unknown = 0,

        [Description("Single Cell tool hardware is not ready for aspirate")]
        SingleCellHardwareNotReady = 1,

        [Description("Single Cell tool call failed, likely during a aspirate. Endpoint possibly down")]
        SingleCellServiceEndpointFailed = 2,
    }
}
