/*
 * Runs a searchable multi-select picker for tags or labels inside a ListInfoPickerDropdown.
 * Refresh(RefreshData) stores the callbacks and the two add-permission flags. It then builds one
 * presenter per tag in a common group, plus one reusable "new item" presenter in its own group,
 * and hands them all to a GroupsListGeneric that is built on first use. Each search edit rebuilds
 * a wildcard regex that hides presenters whose names don't match. The new-item presenter shows the
 * typed text as a creatable entry, and toggling it turns that text into a real toggled tag. Apply
 * returns the names of toggled tags through OnReturn, while Cancel or any other close calls
 * OnCancel; Awake must run before Refresh, because it creates the flags and the new-item
 * presenter.
 */
using aux;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ui.groups_list;
using ui6;
using UnityEngine;
using Group = ui.groups_list.Group;

namespace info
{
	public class GUIMarkerEditTags6 : MonoBehaviour, iEditInfo, IToggleVisibilty, input2.IToggleConsumer , IRefreshableBy<GUIMarkerEditTags6.RefreshData>, IClearable
	{
		/// <summary>
		/// Picks which set of captions RefreshEmptyView shows when no item is visible.
		/// </summary>
		public enum ContentType
		{
			Tags	= 0,
			Labels	= 1,
		}
		/// <summary>
		/// Inputs for one editing session: allTags is copied before use, selected is matched
		/// against it by exact string equality, and the two add flags must both be true for the
		/// create-new entry to appear.
		/// </summary>
		public struct RefreshData
		{
			public List<string> allTags;
			public List<string> selected;
			public bool addButtonVisible;
			public bool addAccessGranted;
			public Action<List<string>> OnReturn;
			public Action OnCancel;
			public ContentType contentType;
		}

		[SerializeField] ListInfoPickerDropdown dropdown = null;
		[SerializeField] DropdownItemMulti tagPrefab = null;
		[SerializeField] SceneScreen5Delimiter delimeterPrefab = null;

		public RectTransform RectTransform => dropdown.RectTransform;

		List<TagInfoSelectablePresenter> presenters = new List<TagInfoSelectablePresenter>();
		event Action<List<string>> OnDone;
		event Action OnCancel;

		/// <summary>
		/// A value of -1 means no override, so RefreshHeight falls back to the dropdown's own
		/// maximum height.
		/// </summary>
		float overrideMaxHeight = -1f;

		/// <summary>
		/// Group ids and order keys are strings; GetItemOrder prefixes each item name with the
		/// toggled or untoggled key below, so toggled "bug" gets "1bug" and untoggled "bug" gets
		/// "2bug".
		/// </summary>
		const string NEW_TAG_GROUP_ID = "NEW_TAG";
		const string NEW_TAG_GROUP_ORDER = "1";
		const string COMMON_GROUP_ID = "COMMON";
		const string COMMON_GROUP_ORDER = "0";
		const string ORDER_TOGGLED_IN_GROUP = "1";
		const string ORDER_NOT_TOGGLED_IN_GROUP = "2";

		string _lastSearchValue = string.Empty;
		/// <summary>
		/// The setter rebuilds wildcardRegex only when the text actually changes, so always assign
		/// through this property and not the backing field, or the filter and the search text drift
		/// apart.
		/// </summary>
		string lastSearchValue
		{
			get
			{
				return _lastSearchValue;
			}
			set
			{
				if (_lastSearchValue == value)
					return;
				_lastSearchValue = value;
				wildcardRegex = TypeHelper.WildcardToRegex(value, RegexOptions.IgnoreCase);
			}
		}
		/// <summary>
		/// Built from the same empty string that _lastSearchValue starts with, so the regex and the
		/// search text begin in step.
		/// </summary>
		Regex wildcardRegex = TypeHelper.WildcardToRegex("", RegexOptions.IgnoreCase);
		/// <summary>
		/// The single candidate entry for the typed text; it is never stored in presenters, and
		/// GetAllPresenters appends it last.
		/// </summary>
		TagInfoSelectablePresenter newTag;

		bool autoUpdateHeight;
		bool closedByButton;
		/// <summary>
		/// Set whenever items are added or their toggle state changes; it is passed to
		/// RefreshOrderOrGroups and reset after every list refresh.
		/// </summary>
		bool resortOnNextRefresh;
		ContentType contentType;

		GroupsListGeneric<TagInfoSelectablePresenter> _itemsList;
		/// <summary>
		/// The first access creates the item and delimiter pools, subscribes to Enter selection,
		/// and registers the common and new-tag groups; InitHotkeys in Awake makes that first
		/// access.
		/// </summary>
		GroupsListGeneric<TagInfoSelectablePresenter> itemsList
		{
			get
			{
				if (_itemsList == null)
				{
					tagPrefab.CreatePool(1);
					delimeterPrefab.CreatePool(1);
					_itemsList = new GroupsListGeneric<TagInfoSelectablePresenter> (dropdown.ListBuilder, DelimeterBuilder);
					_itemsList.OnItemsSelectedByEnter += HandleItemsSelectedByEnter;
					_itemsList.SetGroup(COMMON_GROUP_ID, new Group(COMMON_GROUP_ORDER), false, false);
					_itemsList.SetGroup(NEW_TAG_GROUP_ID, new Group(NEW_TAG_GROUP_ORDER), false, false);
					_itemsList.ReOrder();
				}
				return _itemsList;
			}
		}

		IDelimeterInGroup DelimeterBuilder()
		{
			return new SceneScreen5DelimiterPresenter(delimeterPrefab, (s) => true);
		}

		/// <summary>
		/// CanAddFlag becomes true only when both properties are true, and each change re-runs
		/// RefreshOtherList, so the new-item entry appears or hides to match.
		/// </summary>
		EventedProperty<bool> ModeAllowsAdding;
		EventedProperty<bool> HasRightsToAdd;
		AllTrueProps CanAddFlag;

		void Awake()
		{
			ModeAllowsAdding = new EventedProperty<bool>();
			HasRightsToAdd = new EventedProperty<bool>();
			CanAddFlag = new AllTrueProps(ModeAllowsAdding, HasRightsToAdd);
			CanAddFlag.OnChanged += RefreshAddAbility;

			string orderInNewTagGroup = "";//Always on top always should have this order value
			// The candidate starts with empty text, not toggled and marked new; because its order
			// key is the empty string, it sorts ahead of any named key.
			var initData = new TagInfoSelectablePresenter.InitData(string.Empty, NEW_TAG_GROUP_ID, orderInNewTagGroup, tagPrefab, false, true);
			newTag = new TagInfoSelectablePresenter(initData);
			InitNewItem(newTag);

			// Reset is hidden, while Cancel and Apply are shown.
			dropdown.SetBottomBarButtonsActive(false, true, true);
			dropdown.OnSearchViewValueChanged += HandleSearchValueChanged;
			dropdown.OnClearSelectionClicked += HandleClearClicked;
			dropdown.OnApplyClicked += HandleApplyClicked;
			dropdown.OnCancelClicked += HandleCancelClicked;
			dropdown.OnExpandedChanged += HandleExpandedChanged;

			InitHotkeys();
		}

		/// <summary>
		/// Hotkeys reach the list only while the dropdown is expanded.
		/// </summary>
		bool input2.IToggleConsumer.IsActive => IsOpen();

        input2.tools.ConsumersQueueAll queue;

		private void InitHotkeys()
		{
			this.queue = new input2.tools.ConsumersQueueAll("Edit Tags");
            queue.Register(itemsList);
		}

		void input2.IConsumer.Consume(input2.IReusableData inputData)
		{
			// The null-conditional guards against input that arrives before Awake has created the
			// queue.
			queue?.Consume(inputData);
		}

		void input2.IConsumer.Fill(input2.Input2Log log)
		{
			queue?.Fill(log);
		}


		public void ToggleVisible(bool enable)
		{
			dropdown.Expanded = enable;
		}

		public void ToggleAutoUpdateHeight(bool enable, float overrideMaxHeight = -1f)
		{
			autoUpdateHeight = enable;
			this.overrideMaxHeight = overrideMaxHeight;
			if(enable)
				RefreshContentHeight();
		}

		public bool IsOpen()
		{
			return dropdown.Expanded;
		}

		/// <summary>
		/// Assigning the flags may fire RefreshAddAbility against the old items; the inner Refresh
		/// then clears everything and rebuilds it with the new flags already in place.
		/// </summary>
		public void Refresh(RefreshData data)
		{
			OnDone = data.OnReturn;
			OnCancel = data.OnCancel;

			ModeAllowsAdding.Value = data.addButtonVisible;
			HasRightsToAdd.Value = data.addAccessGranted;
			contentType = data.contentType;

			Refresh(new List<string>(data.allTags), data.selected);
		}

		public void Clear()
		{
			OnDone = null;
			OnCancel = null;
			ClearInternal();
		}

		/// <summary>
		/// A null selectedTags means nothing is toggled; duplicate names in allTags each get their
		/// own presenter.
		/// </summary>
		void Refresh(List<string> allTags, List<string> selectedTags)
		{
			ClearInternal();
			foreach(var tag in allTags)
			{
				var toggle = selectedTags != null && selectedTags.Exists( s => s == tag );
				var p = new TagInfoSelectablePresenter( GetCommonInitData( tag, toggle ) );
				InitNewItem(p);
				presenters.Add(p);
			}

			SyncPresentersListsAndRefresh();
			dropdown.TryFocusSearch();
			itemsList.SelectFirstPresenterPassive();
		}

		/// <summary>
		/// The search is cleared silently, so no HandleSearchValueChanged runs; resort is requested
		/// so the next list refresh reorders the items.
		/// </summary>
		void ClearInternal()
		{
			lastSearchValue = string.Empty;
			dropdown.ClearSearch(true);
			resortOnNextRefresh = true;
			presenters.Clear();
			SyncPresentersListsAndRefresh();
		}

		void RefreshAddAbility(bool can)
		{
			RefreshOtherList();
		}

		void HandleSearchValueChanged(string searchStr, bool wasCanceledByUnity)
		{
			// CheckInput turns null into an empty string and strips only leading spaces, so "
			// bug*" becomes "bug*".
			lastSearchValue = CheckInput(searchStr);
			RefreshOtherList();
			itemsList.FocusOnFirstVisibleElem(0, true, false, false);
			itemsList.SelectFirstPresenterPassive();
		}

		/// <summary>
		/// Order matters here: the trimmed text is written back silently and copied into the
		/// candidate before filtering, so ShouldHaveNewItemVisibleInList and the list see the
		/// current value.
		/// </summary>
		void RefreshOtherList()
		{
			SetInputSilent(lastSearchValue);
			RefreshNewTagText(lastSearchValue);
			bool filtered = FilterItems();
			itemsList.ClearAllPassiveSelected();
			itemsList.RefreshOrderOrGroups(resortOnNextRefresh, filtered);
			RefreshEmptyView();
			RefreshClearSelectionAvailability();
			if(autoUpdateHeight)
				RefreshContentHeight();
			resortOnNextRefresh = false;
		}

		/// <summary>
		/// Counts every visible presenter, the candidate included; for example, 3 matching tags
		/// plus a visible candidate gives amount 4, plus one delimiter height.
		/// </summary>
		void RefreshContentHeight()
		{
			int amount = 0;
			foreach(var p in GetAllPresenters())
				if(!p.isFiltered)
					amount++;
			float height = dropdown.ListBuilder.GetHeightForXElementsSameHeight(amount, tagPrefab.height);

			//+1 for the delimiter
			if(amount > 1 && !newTag.isFiltered)
				height += delimeterPrefab.GetHeightByState(false, true);

			dropdown.RefreshHeight(height, overrideMaxHeight);
		}

		/// <summary>
		/// A null caption hides the empty view, and a caption is chosen only when no presenter is
		/// visible.
		/// </summary>
		void RefreshEmptyView()
		{
			string caption = null;
			if(!GetAllPresenters().Any( x => !x.isFiltered))
			{
				if(contentType == ContentType.Tags)
				{
					caption = GetEmptyTagsCaption();
				}
				else if (contentType == ContentType.Labels)
				{
					caption = GetEmptyLabelsCaption();
				}
			}
			dropdown.SetEmptyViewCaption(caption);
		}

		string GetEmptyTagsCaption()
		{
			string result = null;

			// A search that matches nothing, with adding not possible, wins over the mode-based
			// captions below.
			if (!string.IsNullOrEmpty(lastSearchValue) && !CanAddFlag.Value)
				result = UserText.NoMatchesFound;
			else if (!ModeAllowsAdding.Value)
				result = UserText.ClashTestInfo_IssueAutomation_SelectedTestsHaveNoTags;
			else if (CanAddFlag.Value)
				result = UserText.NoTagsInProjectInputToCreate;
			else
				result = UserText.NoTagsInProject;

			return result;
		}

		string GetEmptyLabelsCaption()
		{
			string result = null;

			if (!string.IsNullOrEmpty(lastSearchValue) && !CanAddFlag.Value)
				result = UserText.NoMatchesFound;
			else if (!ModeAllowsAdding.Value)
				result = UserText.ClashTestInfo_SelectedTestsHaveNoLabels;
			else if (CanAddFlag.Value)
				result = UserText.ClashTestInfo_SelectedTestsHaveNoLabelsTypeToCreate;
			else
				result = UserText.NoItems;

			return result;
		}
		
		void RefreshClearSelectionAvailability()
		{
			// The button shows only with an empty search and at least one toggled tag.
			bool isActive = string.IsNullOrEmpty(lastSearchValue)
				&& presenters.Any(x => x.IsToggled);
			dropdown.SetClearSelectionButtonActive(isActive);
		}

		/// <summary>
		/// Unlike RefreshOtherList, this hands the whole presenter set to the list again and always
		/// recomputes the height.
		/// </summary>
		void SyncPresentersListsAndRefresh()
		{
			itemsList.FullRefresh(GetAllPresenters(), true);
			RefreshEmptyView();
			RefreshClearSelectionAvailability();
			RefreshContentHeight();
			resortOnNextRefresh = false;
		}

		void HandleClearClicked()
		{
			// Untoggles every tag, resets the search silently and refreshes; SetItemToggled flags
			// a resort for each tag that changed.
			presenters.ForEach( p => SetItemToggled(p, false) );
			dropdown.ClearSearch(true);
			lastSearchValue = string.Empty;
			RefreshOtherList();
		}

		void RefreshNewTagText(string text)
		{
			newTag.Refresh(text, true);
		}

		void InitNewItem(TagInfoSelectablePresenter presenter)
		{
			presenter.OnClick += () => Presenter_OnClick(presenter);
			presenter.OnBeginHover += () => Presenter_OnBeginHover(presenter);
			presenter.OnEndHover += () => Presenter_OnEndHover(presenter);
			FilterItem(presenter);
			resortOnNextRefresh = true;
		}

		void HandleItemsSelectedByEnter(List<ToggleDataStruct<TagInfoSelectablePresenter>> toggleItems)
		{
			ProccessToggle(toggleItems);
		}

		void Presenter_OnClick(TagInfoSelectablePresenter presenter)
		{
			List<ToggleDataStruct<TagInfoSelectablePresenter>> toggledItems = itemsList.Presenter_OnClick(presenter);
			ProccessToggle(toggledItems);
		}

		void Presenter_OnBeginHover(TagInfoSelectablePresenter presenter)
		{
			itemsList.SelectSpecificPresenterPassive(presenter, false);
		}

		void Presenter_OnEndHover(TagInfoSelectablePresenter presenter)
		{
			itemsList.DeselectSpecificPresenterPassive(presenter);
		}

		/// <summary>
		/// The candidate's entry is taken out of the list so it is never toggled itself; if it was
		/// toggled, a real toggled presenter is created from its text and the search is cleared,
		/// otherwise the entry is simply dropped.
		/// </summary>
		void ProccessToggle(List<ToggleDataStruct<TagInfoSelectablePresenter>> toggledItems)
		{
			bool isNew = false;
			int indexOfNewItem = toggledItems.FindIndex(t => t.data == newTag);

			if(indexOfNewItem >= 0)
			{
				var newItem = toggledItems[indexOfNewItem];
				toggledItems.RemoveAt(indexOfNewItem);

				if(newItem.IsToggled)
				{
					isNew = true;
					resortOnNextRefresh = true;
					dropdown.ClearSearch(true);
					this.lastSearchValue = string.Empty;

					// newTag.data still holds the typed text, because the search was cleared
					// silently and RefreshNewTagText has not run yet.
					string newName = this.newTag.data;
					bool toggle = true;
					var newPresenter = new TagInfoSelectablePresenter(GetCommonInitData(newName, toggle));
					InitNewItem(newPresenter);
					presenters.Add(newPresenter);
					itemsList.AddRange(new List<TagInfoSelectablePresenter>() { newPresenter}, true);
				}
			}

			// SetItemToggled also recomputes each item's order key, so a toggled tag moves to the
			// toggled run.
			foreach(var item in toggledItems)
				SetItemToggled(item.data, item.IsToggled);

			if (isNew)
			{
				RefreshOtherList();
				dropdown.TryFocusSearch();
			}
		}

		TagInfoSelectablePresenter.InitData GetCommonInitData(string newName, bool toggle)
		{
			return new TagInfoSelectablePresenter.InitData(newName, COMMON_GROUP_ID, tagPrefab)
			{
				orderInGroup = GetItemOrder(newName, toggle),
				toggled = toggle
			};
		}

		bool FilterItems()
		{
			bool result = false;
			foreach(var item in GetAllPresenters())
				result |= FilterItem(item);
			return result;
		}

		/// <summary>
		/// Returns whether visibility changed; FilterItems ORs these results so the list knows
		/// whether anything was shown or hidden.
		/// </summary>
		bool FilterItem(TagInfoSelectablePresenter presenter)
		{
			bool wasFiltered = presenter.isFiltered;
			if(presenter == newTag)
			{
				presenter.isFiltered = !ShouldHaveNewItemVisibleInList(lastSearchValue);
			}
			else
				presenter.isFiltered = !wildcardRegex.IsMatch(presenter.data);
			return presenter.isFiltered != wasFiltered;
		}

		/// <summary>
		/// Typing "Bug" while "bug" exists hides the candidate, because the comparison ignores
		/// case.
		/// </summary>
		bool ShouldHaveNewItemVisibleInList(string text)
		{
			if(!CanAddFlag.Value)
				return false;
			else if(string.IsNullOrEmpty(text))
				return false;
			else
				return !presenters.Any(p => p.data.EqualsCaseInsensitive(text));
		}

		bool SetItemToggled(TagInfoSelectablePresenter model, bool state)
		{
			bool changed = false;
			if (model.IsToggled != state)
			{
				changed = true;
				model.Toggle(state);
				model.orderInGroup = GetItemOrder(model.data, model.IsToggled);
				resortOnNextRefresh = true;
			}

			return changed;
		}

		string GetItemOrder(string itemName, bool isToggled)
		{
			return (isToggled ? ORDER_TOGGLED_IN_GROUP : ORDER_NOT_TOGGLED_IN_GROUP) + itemName;
		}

		void SetInputSilent(string searchString = null)
		{
			dropdown.SetSearchValue(searchString, silent:true);
		}

		string CheckInput(string text)
		{
			if (text == null)
				return string.Empty;
			return text.TrimStart(' ');
		}

		IEnumerable<TagInfoSelectablePresenter> GetAllPresenters()
		{
			foreach(var p in presenters)
				yield return p;
			yield return newTag;
		}

		void HandleApplyClicked()
		{
			if (OnDone != null)
			{
				// Names come back in presenters order, and tags created during this session are
				// included.
				var toggledTags = presenters.FindAll( p => p.IsToggled ).ConvertAll( p2 => p2.data );
				OnDone(toggledTags);
			}

			closedByButton = true;
			ToggleVisible(false);
		}

		void HandleCancelClicked()
		{
			if (OnCancel != null)
				OnCancel();

			closedByButton = true;
			ToggleVisible(false);
		}

		void HandleExpandedChanged()
		{
			bool isOpen = dropdown.Expanded;
			// Closing the dropdown any other way counts as a cancel; Apply or Cancel closing
			// it already ran their own callback, so they are skipped here.
			if (!isOpen && !closedByButton && OnCancel != null)
				OnCancel ();
			// Reset after every close, so the next close that comes from elsewhere is again
			// treated as a cancel.
			closedByButton = false;

			// The list only takes input while the dropdown is open.
			itemsList.IsActive = isOpen;
		}
	}
}
