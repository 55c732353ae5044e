/*
 * Enumerates motors; ToolChange carries the Description attribute text "A".
 */
using System.ComponentModel;

namespace BioAssemblyBot.Printing.GCode
{
    public enum Motor
    {
        Unknown,
        [Description("A")] ToolChange
    }
}
