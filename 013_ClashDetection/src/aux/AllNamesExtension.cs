// New in the build: written from its callers (CDStateHelper's missing grid/level messages, ClashHelper's test summary).
using System;
using System.Collections.Generic;
using System.Linq;

namespace aux
{
    public static class AllNamesExtension
    {
        /// <summary>
        /// The items' names for a message, separated by commas: "Grid A, Grid B".
        /// </summary>
        public static string AllNames<T>(this IEnumerable<T> items, Func<T, string> name)
        {
            return string.Join(", ", items.Select(name));
        }
    }
}
