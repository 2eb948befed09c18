/*
 * Presents a list filter as a header plus a dropdown, spawning both views on Activate and
 * recycling them on Deactivate. Item presenters, selection and search run through an inner
 * CustomListPresenter that lasts as long as this presenter does. Selection requests from the list
 * go up as OnChangeSelectItemsRequested for a controller to apply and echo back through
 * RefreshSelection. Closing the dropdown clears the search and raises OnSelectionCompleted.
 * Refreshes keep the header captions and toggle in sync and resize the dropdown to fit the free
 * space above or below the header, and Escape collapses the open dropdown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using input2;
using ui6;
using Object = UnityEngine.Object;

namespace ClashDetection
{
	public abstract class ListFilterPresenter<VIEW, DATA, PRESENTER> : IListFilterPresenter<DATA>
		where VIEW : class, IClickable, IViewPrefab, IHasHeight
		where PRESENTER : class, IListItemPresenter6<DATA>
	{
		public abstract string Title { get; }
		protected abstract bool AllowDeactivate { get; }
		protected abstract bool AllowSearchItems { get; }
		protected abstract bool AllowClearSelection { get; }

		public event Action OnInteracted;
		public event Action OnDeactivateRequested;

		public event Action<IEnumerable<DATA>, bool> OnChangeSelectItemsRequested;
		public event Action OnSelectionCompleted;

		protected int CurrentItemsCount => listPresenter.AllPresenters.Count;

		private List<IFilterRadioGroupPresenter> radioGroupPresenters = new List<IFilterRadioGroupPresenter>();

		private readonly FilterDropdownHeader headerPrefab;
		private readonly ListFilterDropdown dropdownPrefab;

		private readonly CustomListPresenter<VIEW, DATA, PRESENTER> listPresenter;

		private FilterDropdownHeader header;
		private ListFilterDropdown dropdown;

		private DropdownHelper.PositioningSide lastDropdownPositioning;
		/// <summary>
		/// Last preferred height used for sizing; it is set to -1 on expand so the first refresh
		/// after opening always counts as growth.
		/// </summary>
		private float cachedPreferredDropdownContentHeight;

		private bool isLoading;

		private List<TriggerData> triggers;

		/// <summary>
		/// Passed as a delegate to the list presenter in the constructor, which uses it to build a
		/// presenter for each item.
		/// </summary>
		protected abstract PRESENTER CreatePresenterFor(DATA item, VIEW itemPrefab);

		public ListFilterPresenter(
			VIEW itemPrefab,
			FiltersPanel.Prefabs commonPrefabs)
		{
			headerPrefab = commonPrefabs.header;
			dropdownPrefab = commonPrefabs.listFilterCommon.dropdown;

			listPresenter = new CustomListPresenter<VIEW, DATA, PRESENTER>(
				AllowClearSelection,
				CreatePresenterFor,
				CheckPresenterMatchesSearch,
				itemPrefab,
				commonPrefabs.listFilterCommon.delimiter);

			InitHotkeys();
		}

		public void Activate(RectTransform headerHolder, RectTransform dropdownHolder)
		{
			// Activate does nothing while views exist, so repeated calls neither spawn duplicates
			// nor subscribe twice.
			if (header == null && dropdown == null)
			{
				header = headerPrefab.Spawn<FilterDropdownHeader>(headerHolder);
				dropdown = dropdownPrefab.Spawn<ListFilterDropdown>(dropdownHolder);

				RefreshTitleCaption();
				RefreshSelectionCaption();
				RefreshHeaderToggleState();
				RefreshLoadingStateView();
				header.SetCloseFilterAvailable(AllowDeactivate);
				dropdown.SetSearchAvailable(AllowSearchItems);
				// Radio groups added before activation get their views here; groups added later
				// get them in AddRadioGroup.
				foreach (var radioGroup in radioGroupPresenters)
				{
					radioGroup.CreateView(dropdown);
				}
				listPresenter.SetView(dropdown.ListView);

				Subscribe();
			}
		}

		public virtual void RefreshLoadingState(bool isLoading)
		{
			this.isLoading = isLoading;
			RefreshLoadingStateView();

			TryRefreshDropdownLayout();
		}

		public virtual void RefreshItems(IEnumerable<DATA> items, IEnumerable<DATA> selectedItems)
		{
			listPresenter.RefreshItems(items, selectedItems);
			RefreshSelectionCaption();
			RefreshHeaderToggleState();

			TryRefreshDropdownLayout();
		}

		public virtual void RefreshSelection(IEnumerable<DATA> selectedItems, bool reGroup)
		{
			listPresenter.RefreshSelection(selectedItems, reGroup);
			RefreshSelectionCaption();
			RefreshHeaderToggleState();

			TryRefreshDropdownLayout();
		}

		public void RefreshLocale()
		{
			foreach (var radioGroup in radioGroupPresenters)
			{
				radioGroup.RefreshLocale();
			}
			listPresenter.RefreshLocale();
			RefreshTitleCaption();
			RefreshSelectionCaption();
		}

		public void Deactivate()
		{
			if (header != null && dropdown != null)
			{
				// Handlers are removed before recycling so the pooled header and dropdown
				// instances stop calling into this presenter.
				Unsubscribe();
				foreach (var radioGroup in radioGroupPresenters)
				{
					radioGroup.ReleaseView();
				}
				listPresenter.ReleaseView();

				header.Recycle();
				header = null;
				dropdown.Recycle();
				dropdown = null;
			}
		}

		private void Subscribe()
		{
			header.OnCloseFilterClick += Header_OnCloseFilterClick;
			header.OnToggleExpandedClick += Header_OnToggleExpandedClick;

			dropdown.OnExpandedChanged += Dropdown_OnExpandedChanged;
			dropdown.OnSearchViewValueChanged += Dropdown_OnSearchViewValueChanged;

			listPresenter.OnChangeSelectItemsRequested += ListPresenter_OnChangeSelectItemsRequested;
		}

		private void Unsubscribe()
		{
			header.OnCloseFilterClick -= Header_OnCloseFilterClick;
			header.OnToggleExpandedClick -= Header_OnToggleExpandedClick;

			dropdown.OnExpandedChanged -= Dropdown_OnExpandedChanged;
			dropdown.OnSearchViewValueChanged -= Dropdown_OnSearchViewValueChanged;

			listPresenter.OnChangeSelectItemsRequested -= ListPresenter_OnChangeSelectItemsRequested;
		}

		protected void AddRadioGroup(IFilterRadioGroupPresenter radioGroup)
		{
			radioGroupPresenters.Add(radioGroup);
			if (dropdown != null)
			{
				radioGroup.CreateView(dropdown);
				TryRefreshDropdownLayout();
			}
		}

		private void ProcessSearch(string searchStr)
		{
			listPresenter.ProcessSearch(searchStr, true);
			TryRefreshDropdownLayout();
		}

		protected virtual bool CheckPresenterMatchesSearch(PRESENTER presenter, Regex wildcardRegex)
		{
			// A null regex matches every item; otherwise the item's caption is tested against it.
			return wildcardRegex == null || wildcardRegex.IsMatch(presenter.Caption);
		}

		private void TryRefreshDropdownLayout()
		{
			if (dropdown != null && dropdown.Expanded)
			{
				var directionRelocated = DropdownHelper.IsBottom(lastDropdownPositioning);

				var preferredHeight = GetPreferredDropdownContentHeight();
				// When the dropdown sits on top, only growth triggers a resize: with a cached
				// height of 200, a new height of 150 is skipped, while 250 resizes and caches 250.
				// When it sits at the bottom, every refresh resizes.
				var heightChanged = cachedPreferredDropdownContentHeight < preferredHeight;

				if (directionRelocated || heightChanged)
				{
					// Position stays fixed here; only the height is recomputed against the side
					// chosen when the dropdown opened.
					RefreshDropdownLayout(updatePosition: false);
					cachedPreferredDropdownContentHeight = preferredHeight;
				}
			}
		}

		private void RefreshDropdownLayout(bool updatePosition)
		{
			var preferredHeight = GetPreferredDropdownContentHeight();

			var rtHeader = header.RectTransform;
			var rtDropdown = dropdown.RectTransform;

			DropdownOpener.EvalFreeVerticalSpaceAtButton(rtHeader, null, out var topSpace, out var bottomSpace);
			if (updatePosition)
			{
				// The dropdown opens toward the side with more room and is capped by that room:
				// with 300 above, 120 below and a preferred height of 400, it goes on top at a
				// height of 300.
				if (bottomSpace < topSpace)
				{
					rtDropdown.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Min(topSpace, preferredHeight));
					lastDropdownPositioning = DropdownOpener.UpdatePositionByRectButtonPreferTop(rtDropdown, rtHeader, null);
				}
				else
				{
					rtDropdown.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Min(bottomSpace, preferredHeight));
					lastDropdownPositioning = DropdownOpener.UpdatePositionByRectButtonPreferBottom(rtDropdown, rtHeader, null);
				}
			}
			else
			{
				var freeSpace = DropdownHelper.IsBottom(lastDropdownPositioning) ? bottomSpace : topSpace;
				rtDropdown.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Min(freeSpace, preferredHeight));
			}
		}

		private float GetPreferredDropdownContentHeight()
		{
			// While loading, list and radio group heights are left out and only the dropdown's
			// base height counts.
			var baseHeight = dropdown.GetBasePreferredContentHeight();
			if (!isLoading)
			{
				var listViewHeight = listPresenter.ContentHeight;
				var radioGroupsHeight = radioGroupPresenters.Sum(x => x.height);
				return baseHeight + listViewHeight + radioGroupsHeight;
			}
			return baseHeight;
		}

		protected void RefreshTitleCaption()
		{
			if (header != null)
			{
				var caption = GetTitleCaption();
				header.SetTitle(caption);
			}
		}

		private void RefreshSelectionCaption()
		{
			if (header != null)
			{
				var caption = GetSelectionCaption();
				header.SetValueCaption(caption);
			}
		}

		private void RefreshHeaderToggleState()
		{
			if (header != null)
			{
				// && binds tighter than ||, so the header looks toggled when the dropdown is open,
				// or when anything is selected even with the dropdown closed.
				var isToggled = dropdown != null && dropdown.Expanded || listPresenter.CheckHasAnySelection();
				header.SetToggled(isToggled);
			}
		}

		private void RefreshLoadingStateView()
		{
			if (dropdown != null)
			{
				dropdown.SetIsLoading(isLoading);
			}
		}

		protected virtual string GetTitleCaption()
		{
			return Title;
		}

		private string GetSelectionCaption()
		{
			return listPresenter.GetSelectionCaption();
		}

		protected bool CheckHasAnySelection()
		{
			return listPresenter.CheckHasAnySelection();
		}

		protected bool CheckHasOnlyOneItemSelected()
		{
			return listPresenter.CheckHasOnlyOneItemSelected();
		}

		private void Header_OnToggleExpandedClick()
		{
			dropdown.Expanded = !dropdown.Expanded;
		}

		private void Dropdown_OnSearchViewValueChanged(string searchStr)
		{
			ProcessSearch(searchStr);
		}

		private void Dropdown_OnExpandedChanged()
		{
			RefreshHeaderToggleState();

			if (dropdown.Expanded)
			{
				// The cache is reset before positioning so the next TryRefreshDropdownLayout
				// resizes whatever the new height is.
				cachedPreferredDropdownContentHeight = -1f;

				RefreshDropdownLayout(updatePosition: true);

				OnInteracted?.Invoke();
			}
			else
			{
				// The search box is cleared silently and the list presenter is given a null search
				// string, so reopening starts with an empty search.
				if (AllowSearchItems)
				{
					dropdown.ClearSearch();
					ProcessSearch(null);
				}

				// Raised after the search reset, which lets the controller regroup the list once
				// the user is done.
				OnSelectionCompleted?.Invoke();
			}
		}

		private void Header_OnCloseFilterClick()
		{
			OnDeactivateRequested?.Invoke();
		}

		private void ListPresenter_OnChangeSelectItemsRequested(IEnumerable<DATA> items, bool state)
		{
			OnChangeSelectItemsRequested?.Invoke(items, state);
		}

		public void GetActiveGesturesBlockers(System.Collections.Generic.List<RectTransform> list)
		{
			dropdown?.GetActiveGesturesBlockers(list);
		}

		#region Hotkeys
		/// <summary>
		/// Hotkeys apply only while the dropdown exists, is expanded and the list presenter reports
		/// itself active.
		/// </summary>
		public bool IsActive => dropdown != null && dropdown.Expanded && listPresenter.IsActive;

		private void InitHotkeys()
		{
			triggers = new List<TriggerData>();
			triggers.Add(new TriggerData(
				"Esc",
				HandleEscapeHotkey,
				new HotKeyConfig(KeyCode.Escape)));
		}

		private void HandleEscapeHotkey()
		{
			dropdown.Expanded = false;
		}

		public void Consume(IReusableData inputData)
		{
			// The list presenter sees the input first, then the Escape trigger is checked.
			listPresenter.Consume(inputData);

			Strategy.Consume(inputData, triggers);
		}

		public void Fill(Input2Log log)
		{
			// Writes the title, then the list presenter's entries indented by one tab, then this
			// presenter's own triggers.
			log.Add(Title);
			log.AddTab();
			listPresenter.Fill(log);
			log.RemoveTab();

			TriggerData.Fill(log, triggers, true);
		}
		#endregion
	}
}
