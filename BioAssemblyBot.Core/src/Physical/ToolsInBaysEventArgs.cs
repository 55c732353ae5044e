/*
 * Lists the bay and tool type pairs in which a bay holds a tool type it disallows. StatusOk is
 * true when that list is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BioAssemblyBot.Core.Physical
{
    public sealed class ToolsInBaysEventArgs : EventArgs
    {
        public readonly IList<(StorageBay Bay, ToolType ToolType)>
            DisallowedToolsInBays = new List<(StorageBay Bay, ToolType ToolType)>();

        public ToolsInBaysEventArgs(IList<(StorageBay Bay, ToolType ToolType)> disallowedToolsInBays)
        {
            DisallowedToolsInBays = disallowedToolsInBays;
        }

        public bool StatusOk => !DisallowedToolsInBays.Any();
    }
}
