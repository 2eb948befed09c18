using vim;
using services;
using System.Text.RegularExpressions;
using System;
using aux;

namespace issue.filter.custom
{
	using Marker = vim.Marker;
	public class SearchCustomCoreFilter : ICoreFilter
	{
		#region GETTERS AND SETTERS

		// Sets the filter string and returns true if the string had been changed and false otherwise.
		public bool SetSearchString(String str)
		{
			// Null and empty are stored as empty, which turns the filter off.
			String filterStr = string.IsNullOrEmpty(str) ? String.Empty : str.ToLower();
			if (SearchString != filterStr)
			{
				SearchString = filterStr;
				// The regex is rebuilt only when the string actually changes.
				wildcardRegex = TypeHelper.WildcardToRegex(SearchString, RegexOptions.IgnoreCase);
				return true;
			}
			return false;
		}

		public void GetSettingFromOther(SearchCustomCoreFilter other)
		{
			SetSearchString(other.SearchString);
		}

		// If there is no active search string, returns true.
		// Otherwise checks if the marker info contains the search string or a match of a wildcard asterisk search string.
		public bool MatchFilter(Marker marker)
		{
			// An inactive filter lets every marker through.
			if (!IsActive)
			{
				return true;
			}
			else
			{
				// If markup title contains filter string, return true.
				if ((marker.Title != null) && wildcardRegex.IsMatch(marker.Title))
				{
					return true;
				}

				// If markup assigned user name or e-mail contain filter string, return true.
				String enableAssigned = marker.Assigned;
				if (!String.IsNullOrEmpty(enableAssigned))
				{
					if (wildcardRegex.IsMatch(enableAssigned))
					{
						return true;
					}

					String enableAssignedUserName;
					// Also matches the resolved user name, so searching a display name finds
					// issues assigned by e-mail.
					if (Singleton<AccountController>.Instance.TryResolveUserName(enableAssigned, out enableAssignedUserName) && wildcardRegex.IsMatch(enableAssignedUserName))
					{
						return true;
					}
				}

				// If markup ID contains filter string, return true.
				if (wildcardRegex.IsMatch(marker.Id.ToString()))
				{
					return true;
				}
			}
			return false;
		}

		#endregion

		#region PRIVATE MEMBERS

		// Holds the search string in lower case to ignore character case in search filtering.
		private String SearchString { get; set; }

		// REGEX conversion of the search filter with support for the "*" wildcard.
		private Regex wildcardRegex;
		#endregion

		#region ICoreFilter

		// If the search string is empty, returns false. Returns true otherwise.
		public bool IsActive { 
			get { return !String.IsNullOrEmpty(SearchString); } 
		}

		#endregion
	}
}
