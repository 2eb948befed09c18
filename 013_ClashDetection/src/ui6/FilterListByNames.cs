// New in the build: written from its caller (SelectDocumentPanel6, the document picker).
using System;
using System.Collections.Generic;

namespace ui6
{
	/// <summary>
	/// Filters a list by the text of a filter field: an item whose name (filterString) does not
	/// contain the text, ignoring case, is marked filtered. Each change of the text refilters the
	/// list and raises OnFilterInputChanged.
	/// </summary>
	public class FilterListByNames<T> where T : IStringFilterable, IFilterable
	{
		readonly List<T> items;
		readonly SimpleFilterViewImpl5 input;

		public event Action OnFilterInputChanged;

		public FilterListByNames(List<T> items, SimpleFilterViewImpl5 input)
		{
			this.items = items;
			this.input = input;
			input.OnFilterValueChanged += () =>
			{
				RefilterAllItems();
				OnFilterInputChanged?.Invoke();
			};
		}

		public void RefilterAllItems()
		{
			var text = input.IsNullOrEmpty ? string.Empty : input.Value;
			foreach (var item in items)
			{
				var name = item.filterString ?? string.Empty;
				item.isFiltered = text.Length > 0 && name.IndexOf(text, StringComparison.OrdinalIgnoreCase) < 0;
			}
		}
	}
}
