/*
 * Holds a search string and a case-insensitive wildcard regex built from it, and rebuilds the
 * regex only when the string actually changes.
 */
using System.Text.RegularExpressions;
using aux;

namespace ClashDetection
{
	public class BaseSearchCoreFilter : ICoreFilter
	{
		public bool IsDefaultState => string.IsNullOrEmpty(SearchString);
		public string SearchString { get; private set; }

		protected Regex wildcardRegex = TypeHelper.WildcardToRegex(string.Empty, RegexOptions.IgnoreCase);

		public bool SetSearchString(string str)
		{
			// Null is turned into empty, so the first call with null still returns true because
			// SearchString starts out null.
			string newSearchStr = string.IsNullOrEmpty(str) ? string.Empty : str;
			if (SearchString != newSearchStr)
			{
				SearchString = newSearchStr;
				wildcardRegex = TypeHelper.WildcardToRegex(newSearchStr, RegexOptions.IgnoreCase);
				return true;
			}

			return false;
		}

		public bool Reset()
		{
			bool hasChanges = !IsDefaultState;
			if (hasChanges)
			{
				SearchString = string.Empty;
			}

			return hasChanges;
		}
	}
}
