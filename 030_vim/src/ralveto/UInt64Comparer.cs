// New in the build: written from its caller (amazon.lib.Extensions.tryParse(out HashSet<ulong>)).
using System.Collections.Generic;

namespace ralveto
{
    /// <summary>
    /// Equality of ulong keys without the boxing of the default comparer; one shared instance.
    /// </summary>
    public sealed class UInt64Comparer : IEqualityComparer<ulong>
    {
        public static readonly UInt64Comparer Instance = new UInt64Comparer();

        public bool Equals(ulong x, ulong y)
        {
            return x == y;
        }

        public int GetHashCode(ulong obj)
        {
            return obj.GetHashCode();
        }
    }
}
