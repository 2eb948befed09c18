/*
 * Keeps seven per-property string lists with an any-or-all flag for each, and tests a marker
 * against them only when it has a clash.
 */
using System.Collections.Generic;

namespace vim
{
	public class MarkerFilter
	{
		public enum Clashes
		{
			Only		= 0,
			No		= 1,
			All		= 2
		}
		protected Clashes _clashes = Clashes.All;

		public virtual Clashes clashes
		{
			get { return _clashes; }
			set
			{
				if (_clashes != value)
				{
					_clashes = value;
				}
			}
		}

		public List<string>[] clash_lists;
		/// <summary>
		/// Per property index, true means a marker needs one of the listed values and false means
		/// all of them; indices 2 and 3 start as all.
		/// </summary>
		public bool[] clash_or;

		public MarkerFilter()
		{
			clash_or = new bool[7];
			clash_or[0] = true;
			clash_or[1] = true;
			clash_or[4] = true;
			clash_or[5] = true;
			clash_or[6] = true;

			// One list per index, cast to Marker.PropEnum; an empty list puts no condition on that
			// property.
			clash_lists = new List<string>[7];
			for (int propIndex = 0; propIndex < 7; propIndex++)
			{
				clash_lists[propIndex] = new List<string>();
			}
		}

		/// <summary>
		/// Returns true when the marker passes: a marker without a clash passes, and a clashing one
		/// fails at the first non-empty list it does not satisfy. For example, list 0 holding "a"
		/// and "b" in any-mode with everything else empty fails only a clashing marker for which
		/// IsExistOneOfProps finds neither value.
		/// </summary>
		public bool IsClashFiltered(Marker m)
		{
			if (m.IsExistClash())
			{
				for (int propIndex = 0; propIndex < 7; propIndex++)
				{
					List<string> list = clash_lists[propIndex];
					if (list.Count > 0)
					{
						if (clash_or[propIndex])
						{
							if (!m.IsExistOneOfProps((Marker.PropEnum)propIndex, list))
								return false;
						}
						else
						{
							if (!m.IsExistAllProps((Marker.PropEnum)propIndex, list))
								return false;
						}
					}
				}
				return true;
			}
			return true;
		}
	}
}
