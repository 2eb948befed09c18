/*
 * Drives the "more filters" dropdown, which lists every filter controller as a toggleable row.
 * Rows sit in a grouped list with two groups, active filters and the rest, separated by a
 * delimiter. Clicking a row or pressing Enter on it activates or deactivates that filter. Opening
 * the dropdown re-reads each filter's IsActive and regroups the rows; closing it clears the
 * search. Search text hides inactive rows whose title does not match the pattern, and the content
 * height is then recomputed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using aux;
using input2;
using ui6;
using ui.groups_list;
using UnityEngine;
using Group = ui.groups_list.Group;

namespace ClashDetection
{
	public class MoreFiltersController : IInteractableConsumer
	{
		const string ToggledGroupId = "__T";
		/// <summary>
		/// No row is ever given this id here; it is only compared in GetDelimiterHeight.
		/// </summary>
		const string RecentGroupId = "_R";
		const string NormalGroupId = "N";

		public event Action OnInteracted;

		readonly List<ItemPresenter> allPresenters = new List<ItemPresenter>();
		readonly RectTransform headersHolder;
		readonly RectTransform overlaysHolder;

		DropdownItemMulti itemPrefab;
		SceneScreen5Delimiter delimiterPrefab;
		MoreFiltersDropdown view;

		GroupsListGeneric<ItemPresenter> itemsList;

		public MoreFiltersController(IEnumerable<IFilterController> filters, MoreFiltersDropdown view, DropdownItemMulti itemPrefab, SceneScreen5Delimiter delimiterPrefab, RectTransform headersHolder, RectTransform overlaysHolder)
		{
			this.view = view;
			this.itemPrefab = itemPrefab;
			this.delimiterPrefab = delimiterPrefab;
			this.headersHolder = headersHolder;
			this.overlaysHolder = overlaysHolder;

			view.OnExpandedChanged += View_OnExpandedChanged;
			view.OnSearchViewValueChanged += View_OnSearchViewValueChanged;

			foreach (var filter in filters)
			{
				AddPresenterFor(filter);
			}

			var comparer = new aux.NaturalOrderComparer();
			itemsList = new GroupsListGeneric<ItemPresenter>(view.ListBuilder, GetDelimiter, comparer, comparer, false);
			itemsList.SetGroup(ToggledGroupId, new Group(ToggledGroupId, null), false, false);
			itemsList.SetGroup(NormalGroupId, new Group(NormalGroupId, null), false, false);
			itemsList.ToggleMultiOpertaions(false);
			itemsList.FullRefresh(allPresenters, true);
			itemsList.OnItemsSelectedByEnter += ItemsList_OnSelectedByEnter;
			TypeHelper.LogTask("REV-12385");
		}

		public void RefreshLocale()
		{
			foreach (var presenter in allPresenters)
			{
				presenter.RefreshLocale();
				presenter.orderInGroup = presenter.Caption;
			}
			itemsList.ReOrder();
		}

		void RefreshSelectionState()
		{
			TypeHelper.LogTask("REV-12385");
			foreach (var item in allPresenters)
			{
				// possible external changes, we need to refresh view state from data
				var active = item.data.IsActive;
				item.Toggle(active);
				item.groupId = active ? ToggledGroupId : NormalGroupId;
			}
			// groups refresh order automatically
			itemsList.ReOrder();
			// After reordering, focus goes to the first visible row.
			itemsList.FocusOnFirstVisibleElem(0, true, true, false);
		}

		void AddPresenterFor(IFilterController item)
		{
			var isToggled = item.IsActive;
			var presenter = new ItemPresenter(itemPrefab, item);
			presenter.groupId = isToggled ? ToggledGroupId : NormalGroupId;
			presenter.Toggle(isToggled);
			presenter.OnClick += () => Presenter_OnClick(presenter);
			presenter.OnBeginHover += () => Presenter_OnBeginHover(presenter);
			presenter.OnEndHover += () => Presenter_OnEndHover(presenter);
			allPresenters.Add(presenter);
		}

		/// <summary>
		/// Only the first entry is applied. The row is toggled before the filter is activated or
		/// deactivated, and an empty list does nothing.
		/// </summary>
		void ProcessToggle(List<ToggleDataStruct<ItemPresenter>> toggledItems)
		{
			if (toggledItems.Any())
			{
				var toggleStruct = toggledItems[0];
				var presenter = toggleStruct.data;
				var filter = presenter.data;
				var isToggled = toggleStruct.IsToggled;

				presenter.Toggle(isToggled);
				if (isToggled)
				{
					filter.Activate(headersHolder, overlaysHolder);
				}
				else
				{
					filter.Deactivate();
				}
			}
		}

		void ProcessSearch(string searchStr)
		{
			var hasSearch = !string.IsNullOrEmpty(searchStr);
			Regex r = null;
			if (hasSearch)
			{
				r = TypeHelper.WildcardToRegex(searchStr ?? string.Empty, RegexOptions.IgnoreCase);
			}

			foreach (var presenter in allPresenters)
			{
				// A row is hidden only when there is search text, it is not toggled, and the
				// pattern does not match its caption, so active filters always stay visible; for
				// example, an active "Status" row stays visible under any search.
				presenter.isFiltered = hasSearch && !presenter.IsToggled && r?.IsMatch(presenter.Caption) != true;
			}

			// The height is recomputed from the new isFiltered flags.
			RefreshContentHeight();

			itemsList.ReOrder();
			itemsList.FocusOnFirstVisibleElem(0, true, true, false);
			itemsList.SelectFirstPresenterPassive();
		}

		/// <summary>
		/// Counts visible rows and visible toggled rows; one delimiter height is added only when
		/// both groups have visible rows. For example, 5 visible rows with 2 toggled add one
		/// delimiter plus five rows, while 5 visible with 0 or 5 toggled add only the rows.
		/// </summary>
		void RefreshContentHeight()
		{
			int usedCount = 0;
			int toggledCount = 0;

			foreach (var presenter in allPresenters)
			{
				if (!presenter.isFiltered)
				{
					usedCount++;
					if (presenter.IsToggled)
					{
						toggledCount++;
					}
				}
			}

			var height = 0f;

			if (usedCount > 0 && toggledCount > 0 && toggledCount < usedCount)
			{
				// The normal group's delimiter is the one drawn with a line.
				height = GetDelimiterHeight(NormalGroupId);
			}

			height += view.ListBuilder.GetHeightForXElementsSameHeight(usedCount, itemPrefab.height);
			view.SetPreferredContentHeight(height);
		}

		/*
		 * Click handlers
		 */
		void Presenter_OnBeginHover(ItemPresenter presenter)
		{
			itemsList.SelectSpecificPresenterPassive(presenter, false);
		}

		void Presenter_OnEndHover(ItemPresenter presenter)
		{
			itemsList.DeselectSpecificPresenterPassive(presenter);
		}

		/// <summary>
		/// The list decides which rows change state, and its result is then applied to the filters
		/// themselves.
		/// </summary>
		void Presenter_OnClick(ItemPresenter presenter)
		{
			var toggledItems = itemsList.Presenter_OnClick(presenter);
			ProcessToggle(toggledItems);
		}

		void ItemsList_OnSelectedByEnter(List<ToggleDataStruct<ItemPresenter>> toggledItems)
		{
			ProcessToggle(toggledItems);
		}

		/*
		 * Search handlers
		 */
		void View_OnSearchViewValueChanged(string searchStr)
		{
			ProcessSearch(searchStr);
		}

		/*
		 * View handlers
		 */
		void View_OnExpandedChanged()
		{
			// On opening, states are refreshed before the height, because the height depends on
			// toggled counts. On closing, the search is cleared silently and ProcessSearch(null)
			// then unhides every row.
			if (view.Expanded)
			{
				RefreshSelectionState();
				RefreshContentHeight();
				OnInteracted?.Invoke();
			}
			else
			{
				view.ClearSearch();
				ProcessSearch(null);
			}
		}

		public void GetActiveGesturesBlockers(List<RectTransform> list)
		{
			view?.GetActiveGesturesBlockers(list);
		}

		/*
		 * Delimiter
		 */
		IDelimeterInGroup GetDelimiter()
		{
			// Each group gets a new delimiter presenter that draws a line only for the normal
			// group.
			return new SceneScreen5DelimiterPresenter(delimiterPrefab, CheckShouldShowDelimiterLine);
		}
		float GetDelimiterHeight(string groupId)
		{
			// The height depends on two flags; for NormalGroupId they are (not recent, line
			// shown).
			var isRecentGroup = groupId == RecentGroupId;
			var showLine = CheckShouldShowDelimiterLine(groupId);
			return delimiterPrefab.GetHeightByState(isRecentGroup, showLine);
		}
		bool CheckShouldShowDelimiterLine(string groupId)
		{
			return groupId == NormalGroupId;
		}

		/*
		 * Controller
		 */
		public bool IsActive => view != null && view.Expanded;
		
		IConsumer itemsListConsumer => itemsList;

		/// <summary>
		/// Input is forwarded to the grouped list.
		/// </summary>
		public void Consume(IReusableData inputData)
		{
			itemsListConsumer?.Consume(inputData);
		}

		public void Fill(Input2Log log)
		{
			itemsListConsumer?.Fill(log);
		}

		/*
		 * Presenter
		 */
		class ItemPresenter : ui6.ListItemPresenter6<DropdownItemMulti, IFilterController>
		{
			public ItemPresenter(DropdownItemMulti prefab, IFilterController data) : base(prefab, data, data.Title) { }

			protected override string GetCaption()
			{
				return data.Title;
			}

			protected override void RefreshView()
			{
				// Does nothing until a view is bound to the row.
				if (View != null)
				{
					View.Refresh(Caption, IsSelected, IsToggled, false, false);
				}
			}
		}
	}
}
