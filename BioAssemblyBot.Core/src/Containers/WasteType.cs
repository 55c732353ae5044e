/*
 * Waste categories a container accepts, fixed at 0 to 4, each with Description display text.
 */
using System.ComponentModel;

namespace BioAssemblyBot.Core.Containers
{
    public enum WasteType
    {
        [Description("")]
        Unknown = 0,

        [Description("Anything")]
        Anything = 1,

        [Description("Liquids only")]
        LiquidOnly = 2,

        [Description("Pipette tips only")]
        TipOnly = 3,

        [Description("Single Cell tip extensions only")]
        SingleCellTipExtensionsOnly = 4
    }
}
