using System;
using System.ComponentModel;
using System.Linq;

namespace BioAssemblyBot.Core.Orchestration
{
    internal static class EnumExtensions
    {
        /// <summary>
        /// The text of the member's [Description], or its name when it has none.
        /// </summary>
        internal static string ToDescription(this Enum value)
        {
            var member = value.GetType().GetField(value.ToString());
            var description = member?.GetCustomAttributes(typeof(DescriptionAttribute), false).Cast<DescriptionAttribute>().FirstOrDefault();
            return description?.Description ?? value.ToString();
        }
    }
}
