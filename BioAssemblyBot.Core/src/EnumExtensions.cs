using System;
using System.Linq;

namespace BioAssemblyBot.Core
{
    public static class EnumExtensions
    {
        /// <summary>
        /// True when the value equals one of the given values.
        /// </summary>
        public static bool IsAnyOf<T>(this T value, params T[] values) where T : struct, Enum
        {
            return values.Contains(value);
        }
    }
}
