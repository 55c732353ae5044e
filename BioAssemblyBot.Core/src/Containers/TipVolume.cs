/*
 * Pipette tip capacities; each member has Description display text in microliters, and Unknown is
 * zero.
 */
using System.ComponentModel;

namespace BioAssemblyBot.Core.Containers
{
    public enum TipVolume
    {
        [Description("Unknown")]
        Unknown = 0,
        [Description("1000 μl")]
        Microliter1000ul,
        [Description("200 μl")]
        Microliter200ul,
        [Description("50 μl")]
        Microliter50ul,
        [Description("20 μl")]
        Microliter20ul,
        [Description("10 μl")]
        Microliter10ul
    }
}
