/*
 * Pairs a tool type with a listen port; ListenPort is -1 until a value is assigned.
 */
using BioAssemblyBot.Core.Physical;
using System;

namespace BioAssemblyBot.Core.Calibration
{
    [Serializable]
    public sealed class TcpProxyTool
    {
        public TcpProxyTool()
        {
        }

        public int ListenPort { get; set; } = -1;

        public ToolType ToolType { get; set; }
    }
}
