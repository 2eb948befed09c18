// New in the build: written from its callers (ClashesAPI.ClashesTestResult.DoTest's `foreach (var (id, x) in dict)` loops).
using System.Collections.Generic;

namespace Evvirel.Clashes
{
    /// <summary>
    /// `var (key, value) = pair` for the clash API's dictionaries: the .NET profile the viewer was written for has
    /// KeyValuePair.Deconstruct, net48 does not.
    /// </summary>
    public static class KeyValuePairDeconstruct
    {
        public static void Deconstruct<K, V>(this KeyValuePair<K, V> pair, out K key, out V value)
        {
            key = pair.Key;
            value = pair.Value;
        }
    }
}
