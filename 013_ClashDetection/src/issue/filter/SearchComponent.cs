/*
 * Keeps the lowercased text of a search field and matches filter header captions against it,
 * raising OnValueChanged after each edit.
 */
using System;
using ui6;

namespace issue.filter
{
	public class SearchComponent
	{
		public event Action OnValueChanged;

		private SimpleFilterViewImpl searchField;

		private string lastSearchField;

		public SearchComponent(SimpleFilterViewImpl field)
		{
			this.searchField = field;
			this.searchField.OnFilterValueChanged += this.SearchFieldValueChangedHandler;
		}

		public bool HasMatch(IFilterController filter)
		{
			// With no search text, every filter matches.
			if (string.IsNullOrEmpty(lastSearchField))
			{
				return true;
			}

			// Both sides are lowercased, so the match ignores case.
			return filter.FilterHeader.Caption.ToLower().Contains(this.lastSearchField);
		}

		private void SearchFieldValueChangedHandler()
		{
			this.lastSearchField = this.searchField.TextField.Value.ToLower();
			this.OnValueChanged?.Invoke();
		}
	}
}
