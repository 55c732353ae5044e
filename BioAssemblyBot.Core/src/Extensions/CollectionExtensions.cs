using System.Collections.Generic;
using System.Linq;

namespace BioAssemblyBot.Core.Extensions
{
    /// <summary>
    /// Null-safe emptiness checks used by the calibration sanity checks; a null collection counts as empty.
    /// </summary>
    public static class CollectionExtensions
    {
        public static bool IsCountValid<T>(this IEnumerable<T> source)
        {
            return source != null && source.Any();
        }

        public static bool IsNotNullOrEmpty<T>(this IEnumerable<T> source)
        {
            return source != null && source.Any();
        }

        public static bool IsNotEmpty<T>(this IEnumerable<T> source)
        {
            return source != null && source.Any();
        }

        public static bool IsNullOrEmpty<T>(this IEnumerable<T> source)
        {
            return source == null || !source.Any();
        }
    }
}
