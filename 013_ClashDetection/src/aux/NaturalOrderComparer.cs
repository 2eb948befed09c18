// New in the build: written from its callers (names, numbers, titles and captions sorted as people read them).
using System;
using System.Collections.Generic;

namespace aux
{
    /// <summary>
    /// Compares strings so that runs of digits are taken as numbers ("Level 2" before "Level 10");
    /// the rest compares without case. Null sorts first.
    /// </summary>
    public class NaturalOrderComparer : IComparer<string>
    {
        public static readonly NaturalOrderComparer Instance = new NaturalOrderComparer();

        public int Compare(string a, string b)
        {
            if (ReferenceEquals(a, b))
                return 0;
            if (a == null)
                return -1;
            if (b == null)
                return 1;

            int i = 0, j = 0;
            while (i < a.Length && j < b.Length)
            {
                if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
                {
                    int si = i, sj = j;
                    while (i < a.Length && char.IsDigit(a[i])) i++;
                    while (j < b.Length && char.IsDigit(b[j])) j++;
                    // leading zeros don't change the number
                    string na = a.Substring(si, i - si).TrimStart('0');
                    string nb = b.Substring(sj, j - sj).TrimStart('0');
                    if (na.Length != nb.Length)
                        return na.Length < nb.Length ? -1 : 1;
                    int n = string.CompareOrdinal(na, nb);
                    if (n != 0)
                        return n;
                }
                else
                {
                    int c = char.ToUpperInvariant(a[i]).CompareTo(char.ToUpperInvariant(b[j]));
                    if (c != 0)
                        return c;
                    i++;
                    j++;
                }
            }
            if (i < a.Length || j < b.Length)
                return i < a.Length ? 1 : -1;
            // equal for a reader ("a01" and "A1"): keep a stable order
            return string.CompareOrdinal(a, b);
        }
    }
}
