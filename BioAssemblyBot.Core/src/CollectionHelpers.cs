/*
 * Null-checked helpers for arrays and Lists that report whether the collection has elements or
 * return its first element, falling back to default(T) when it is empty; a null argument throws
 * ArgumentNullException.
 */
using System;
using System.Collections.Generic;
using System.Linq;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("QuaviDex.Basic")]

internal static class CollectionHelpers
{
    internal static T FirstOrDefault<T>(T[] arr)
    {
        if (arr is null)
        {
            throw new ArgumentNullException();
        }

        // An empty array yields default(T), such as null for reference types or 0 for int, so an
        // empty array looks the same as one whose first element is the default.
        return arr.Any() ? arr[0] : default(T);
    }

    internal static bool HasItems<T>(T[] arr)
    {
        if (arr is null)
        {
            throw new ArgumentNullException();
        }

        return arr.Any();
    }

    internal static T FirstOrDefaultList<T>(System.Collections.Generic.List<T> list)
    {
        if (list is null)
        {
            throw new ArgumentNullException();
        }

        return list.Any() ? list[0] : default(T);
    }

    internal static bool HasItemsList<T>(System.Collections.Generic.List<T> list)
    {
        if (list is null)
        {
            throw new ArgumentNullException();
        }

        return list.Any();
    }
}
