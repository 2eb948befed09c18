// New in the build: written from its callers (captions joined from lists, same-value checks on
// multi-selections, keyboard stepping through lists).
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace aux
{
    public static class ListUtil
    {
        public const string DefaultDelimiter = ", ";

        /// <summary>
        /// The items joined with ", "; an empty or null list gives an empty string.
        /// </summary>
        public static string FormString<T>(this IEnumerable<T> list)
        {
            return FormStringGeneric(list);
        }

        /// <summary>
        /// The items joined with delimiter (", " when null), each turned to text by toString (ToString
        /// when null).
        /// </summary>
        public static string FormStringGeneric<T>(this IEnumerable<T> list, string delimiter = null, Func<T, string> toString = null)
        {
            if (list == null)
                return string.Empty;
            delimiter = delimiter ?? DefaultDelimiter;
            var sb = new StringBuilder();
            bool first = true;
            foreach (var item in list)
            {
                if (!first)
                    sb.Append(delimiter);
                first = false;
                sb.Append(toString != null ? toString(item) : item?.ToString());
            }
            return sb.ToString();
        }

        /// <summary>
        /// True when getField gives the same value (by isSame) for every item; value is the first
        /// item's field (default for an empty list, which counts as the same).
        /// </summary>
        public static bool IsSameFields<T, V>(IEnumerable<T> items, Func<T, V> getField, Func<V, V, bool> isSame, out V value)
        {
            value = default(V);
            bool first = true;
            foreach (var item in items)
            {
                V v = getField(item);
                if (first)
                {
                    value = v;
                    first = false;
                }
                else if (!isSame(value, v))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A dictionary of the items by key; a repeated key keeps the last item's value.
        /// </summary>
        public static Dictionary<K, V> ConvertToDict<K, V, T>(this IEnumerable<T> items, Func<T, K> getKey, Func<T, V> getValue)
        {
            var result = new Dictionary<K, V>();
            foreach (var item in items)
                result[getKey(item)] = getValue(item);
            return result;
        }

        public static List<TTo> Convert<TFrom, TTo>(this IEnumerable<TFrom> items) where TFrom : TTo
        {
            var result = new List<TTo>();
            if (items != null)
            {
                foreach (var item in items)
                    result.Add(item);
            }
            return result;
        }

        public static int Count<T>(IEnumerable<T> items, Func<T, bool> predicate)
        {
            int count = 0;
            foreach (var item in items)
            {
                if (predicate(item))
                    count++;
            }
            return count;
        }

        public static bool IsIndexInRange<T>(this IList<T> list, int index)
        {
            return list != null && index >= 0 && index < list.Count;
        }

        /// <summary>
        /// index when it is in range; else, with a warning, 0 for a list that has items and null for
        /// an empty one.
        /// </summary>
        public static int? CheckIndexInRange<T>(IList<T> list, int index)
        {
            if (IsIndexInRange(list, index))
                return index;
            if (list == null || list.Count == 0)
                return null;
            Debug.LogWarning("index " + index + " is out of range 0.." + (list.Count - 1) + ", the first item is taken");
            return 0;
        }

        /// <summary>
        /// The index next to index (after it when down, before it otherwise), or null at the end of
        /// the list.
        /// </summary>
        public static int? GetConsecutiveIndex<T>(IList<T> list, int index, bool down)
        {
            int next = down ? index + 1 : index - 1;
            return IsIndexInRange(list, next) ? next : (int?)null;
        }

        /// <summary>
        /// The first index from start (included) in the direction down that satisfies predicate, or -1.
        /// </summary>
        public static int FindConsecutiveItemIndex<T>(IList<T> list, int start, bool down, Predicate<T> predicate)
        {
            for (int i = start; i >= 0 && i < list.Count; i += down ? 1 : -1)
            {
                if (predicate == null || predicate(list[i]))
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// The item after current (before it when next is false) that satisfies predicate, or
        /// default when there is none; without current the search starts at the list's end in that
        /// direction. With isCycled the search goes on from the other end of the list.
        /// </summary>
        public static T FindConsecutiveElem<T>(IList<T> list, T current, bool next, Predicate<T> predicate = null, bool isCycled = false)
        {
            if (list == null || list.Count == 0)
                return default(T);
            int index = list.IndexOf(current);
            int start = index >= 0 ? index + (next ? 1 : -1) : (next ? 0 : list.Count - 1);
            int found = FindConsecutiveItemIndex(list, start, next, predicate);
            if (found < 0 && isCycled)
                found = FindConsecutiveItemIndex(list, next ? 0 : list.Count - 1, next, predicate);
            return found >= 0 ? list[found] : default(T);
        }
    }
}
