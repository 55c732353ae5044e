/*
 * Extension form of the description attribute lookup, so it can be called as
 * toolType.FriendlyName().
 */
using System;

namespace BioAssemblyBot.Core.Physical
{
    [Serializable]
    public static class ToolTypeMethods
    {
        public static string FriendlyName(this ToolType toolType)
        {
            return Utilities.DescriptionAttr(toolType);
        }
    }
}
