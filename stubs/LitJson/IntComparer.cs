// Member of the product's private LitJson fork that the LitJson 0.19.0 package lacks: IntComparer, the
// equality comparer for int keys that dictionaries keyed by int are built with (plain value equality, no boxing).
using System.Collections.Generic;

namespace LitJson
{
	public sealed class IntComparer : IEqualityComparer<int>
	{
		public static readonly IntComparer Instance = new IntComparer();

		public bool Equals(int x, int y)
		{
			return x == y;
		}

		public int GetHashCode(int obj)
		{
			return obj;
		}
	}
}
