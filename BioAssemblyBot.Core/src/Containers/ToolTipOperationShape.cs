/*
 * Tip layouts for an operation: one tip, a row or a column, each with display text.
 */
using System.ComponentModel;

namespace BioAssemblyBot.Core.Containers
{
    public enum ToolTipOperationShape
    {
        [Description("Unknown")]
        Unknown,

        [Description("Single Tip")]
        SingleTip,

        [Description("Row")]
        Row,

        [Description("Column")]
        Column
    }
}
