/*
 * Wraps one item as a one-element sequence, produced lazily when enumerated.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;

public static class IEnumerableExt
{
    public static IEnumerable<T> Yield<T>(this T item)
    {
        yield return item;
    }
}
