/*
 * Lets the user pick one user, or none, from a sorted, filterable list that also accepts keyboard
 * input. The caller passes a RefreshData through the Refresh interface method. Users are sorted
 * and placed in a single group, and the current user is toggled and given an order key that starts
 * with "1" rather than "2". Selection is kept in a ToggleHolder and matched to the current user by
 * email. A click, Enter in the list, the done button, the restore button or ForceClose all report
 * the held user's data, or null, through the stored callback. The grouped list is created on first
 * use, and Start wires the buttons, the filter and the input queue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ui;
using ui.common;
using ui.groups_list;
using ui.text;
using ui6;
using ui6.generic_search;
using UnityEngine;

namespace info
{
	[RequireComponent(typeof(iGUI.iGUIElement))]
	public class GUIMarkerSelectUser : MonoBehaviour, iEditInfo, IToggleVisibilty, input2.IToggleConsumer,
		input2.IConsumer, IRefreshableBy<GUIMarkerSelectUser.RefreshData>, IClearable
	{
		/// <summary>
		/// Input for one refresh. canSelectNone enables the restore button, and current is the user
		/// to show as selected.
		/// </summary>
		public struct RefreshData
		{
			public string caption;
			public List<UserSelectableData> users;
			public bool canSelectNone;
			public UserSelectableData current;
			public Action<UserSelectableData> OnReturn;

			public RefreshData(string caption, List<UserSelectableData> users, bool canSelectNone,
				UserSelectableData current, Action<UserSelectableData> onReturn)
			{
				this.caption = caption;
				this.users = users;
				this.canSelectNone = canSelectNone;
				this.current = current;
				OnReturn = onReturn;
			}
		}

		[SerializeField] iGUI.iGUIElement container = null;
		[SerializeField] Element caption = null;
		[SerializeField] SimpleFilterViewImpl objectsFilterView = null;
		[SerializeField] CustomHeightListBuilderIGUI listBuilder = null;
		[SerializeField] ToggleStrokeButtonSelectable usersPrefab = null;
		[SerializeField] DelimeterView delimeterPrefab = null;
		[SerializeField] iGUI.iGUILabel noMatchesFoundLabel = null;
		[SerializeField] Element restoreButton = null;
		[SerializeField] Element doneButton = null;

		/// <summary>
		/// Created lazily by the itemsList getter, which also creates the view pools. Any member
		/// that touches itemsList, including Clear and ToggleVisible, builds it on first use.
		/// </summary>
		private GroupsListGeneric<UserSelectableToggleablePresenter> _itemsList;
		/// <summary>
		/// Built in Start by InitHotkeys. Consume ignores input until then.
		/// </summary>
		private input2.tools.ConsumersQueueAll queue;

		/// <summary>
		/// Connected to the text filter view in Start. Each presenter's isFiltered flag follows it.
		/// </summary>
		private FilterImpl<UserSelectableToggleablePresenter> filter =
			new FilterImpl<UserSelectableToggleablePresenter>();

		private List<UserSelectableToggleablePresenter> presenters = new List<UserSelectableToggleablePresenter>();

		private ToggleHolder<UserSelectableToggleablePresenter> selectionHolder =
			new ToggleHolder<UserSelectableToggleablePresenter>();

		private event Action<UserSelectableData> OnDone;
		/// <summary>
		/// All users go into this single group.
		/// </summary>
		private const string GROUP_ID = "_";
		/// <summary>
		/// These prefixes lead each order key. As strings, "1…" sorts before "2…", so the toggled
		/// user comes ahead of the others.
		/// </summary>
		private const string ORDER_TOGGLED_IN_GROUP = "1";
		private const string ORDER_NOT_TOGGLED_IN_GROUP = "2";

		private GroupsListGeneric<UserSelectableToggleablePresenter> itemsList
		{
			get
			{
				if (_itemsList == null)
				{
					usersPrefab.CreatePool(1);
					delimeterPrefab.CreatePool(1);
					_itemsList = new GroupsListGeneric<UserSelectableToggleablePresenter>(listBuilder,
						DelimeterBuilder, null, null, false);
					_itemsList.OnItemsSelectedByEnter += HandleItemsSelectedByEnter;
					// Multi-item operations are turned off, so the list is used for single
					// selection.
					_itemsList.ToggleMultiOpertaions(false);
					_itemsList.ReOrder();
				}

				return _itemsList;
			}
		}

		private IDelimeterInGroup DelimeterBuilder()
		{
			return new DelimeterPresenter(delimeterPrefab);
		}

		void Start()
		{
			doneButton.clickCallback += HandleSelectionDone;
			filter.ConnectRequest(new StringFilterRequest<UserSelectableToggleablePresenter>(objectsFilterView, 0));
			filter.OnFilterChanged += OnFilterChanged;
			restoreButton.clickCallback += OnRestoreClicked;
			// Clicking or focusing the filter field clears any passive highlight in the list.
			objectsFilterView.TextField.clickCallback += itemsList.ClearAllPassiveSelected;
			objectsFilterView.TextField.focusCallback += v => itemsList.ClearAllPassiveSelected();
			InitHotkeys();
			IGUIMsgWithScroll_VisibilityObserver.OnChangedS += HandleMessageBoxWithScroll;
		}

		private void HandleMessageBoxWithScroll(bool visible)
		{
			listBuilder.SetScrollContainerPassive(visible);
		}

		bool input2.IToggleConsumer.IsActive
		{
			get
			{
				// Reports active exactly when the container is enabled.
				return IsOpen();
			}
		}

		private void InitHotkeys()
		{
			queue = new input2.tools.ConsumersQueueAll("Select User", true);
			// The grouped list is the only consumer registered, so input reaching Consume goes to
			// the list.
			queue.Register(itemsList);
		}

		void input2.IConsumer.Consume(input2.IReusableData inputData)
		{
			if (queue != null)
			{
				queue.Consume(inputData);
			}
		}

		void input2.IConsumer.Fill(input2.Input2Log log)
		{
			queue.Fill(log);
		}

		public void ToggleVisible(bool visible)
		{
			// The list's active state follows the panel's visibility.
			itemsList.IsActive = visible;
			container.enabled = visible;
		}

		public bool IsOpen()
		{
			return container.enabled;
		}

		void IClearable.Clear()
		{
			OnDone = null;
			ClearList();
		}

		private void ClearList()
		{
			presenters.Clear();
			// Pushes the now-empty presenters list to the grouped list so that no old rows remain.
			itemsList.FullRefresh(presenters, true);
		}

		void IRefreshableBy<GUIMarkerSelectUser.RefreshData>.Refresh(GUIMarkerSelectUser.RefreshData data)
		{
			caption.Title = data.caption;
			this.OnDone = data.OnReturn;
			// Passes a copy of the caller's users, so the sort in Refresh does not reorder the
			// caller's list.
			Refresh(new List<UserSelectableData>(data.users), data.canSelectNone, data.current);
		}

		private void Refresh(List<UserSelectableData> users, bool canSelectNone, UserSelectableData current = null)
		{
			// Sorting first means presenters, and order keys built from their captions, are
			// created in sorted order.
			users.Sort(UserSelectableData.Compare);
			restoreButton.setEnabled(canSelectNone);
			ClearList();
			foreach (UserSelectableData user in users)
			{
				var data = new UserSelectableToggleablePresenter.InitData(user, GROUP_ID, usersPrefab);
				// A reference comparison: here only the very same object counts as the current
				// user.
				bool isSelectedUser = user == current;
				data.orderInGroup = GetItemOrder(data.caption, isSelectedUser);
				// The toggle state and order key are set before the presenter is built, so the
				// initial order already puts this user first.
				data.toggled = isSelectedUser;
				UserSelectableToggleablePresenter presenter = new UserSelectableToggleablePresenter(data);
				presenter.isFiltered = !filter.PassFilter(presenter);
				// Captures this iteration's presenter, so each row selects its own user.
				presenter.OnClick += () => { SelectPresenter(presenter); };
				presenters.Add(presenter);
			}

			RefreshNoMatchesLabel();
			// The second toggle matches by email, so the current user is still found when it is a
			// different object with the same email. If no email matches, no user is toggled.
			selectionHolder.Set(null);
			if (current != null)
			{
				SelectUserWithEmail(current.Email);
			}

			// Rebuilds after all toggles, so the order keys already reflect the current user.
			itemsList.FullRefresh(presenters, true);
			objectsFilterView.TextField.Value = string.Empty;
			objectsFilterView.TextField.focus();
			// Clears and focuses the search field, then gives the first row a passive highlight
			// for keyboard use.
			itemsList.SelectFirstPresenterPassive();
		}

		private string GetItemOrder(string itemName, bool isToggled)
		{
			// Example: a toggled "Bob" gives "1Bob", and an untoggled "Ann" gives "2Ann", so Bob
			// sorts above Ann.
			return (isToggled ? ORDER_TOGGLED_IN_GROUP : ORDER_NOT_TOGGLED_IN_GROUP) + itemName;
		}

		private void HandleItemsSelectedByEnter(List<ToggleDataStruct<UserSelectableToggleablePresenter>> toggledItems)
		{
			// Takes the first toggled item from the list handed over by Enter and reports it as
			// the choice.
			var selectedItem = toggledItems.FirstOrDefault(x => x.IsToggled);
			SelectAndDone(selectedItem.data);
		}

		private void SelectPresenter(UserSelectableToggleablePresenter presenter)
		{
			// The grouped list updates its own toggle state first, then the choice is stored and
			// reported.
			itemsList.Presenter_OnClick(presenter);
			SelectAndDone(presenter);
		}

		private void SetItemToggled(UserSelectableToggleablePresenter model, bool state)
		{
			model.Toggle(state);
			// The order key is recomputed from the new toggle state so the row's position stays in
			// step with it.
			model.orderInGroup = GetItemOrder(model.caption, model.IsToggled);
		}

		private void SelectUserWithEmail(string email)
		{
			// Find returns the first user with that email, or null if none matches. The holder is
			// set either way.
			UserSelectableToggleablePresenter presenter = presenters.Find(p => p.data.Email == email);
			if (presenter != null)
			{
				SetItemToggled(presenter, true);
			}
			selectionHolder.Set(presenter);
		}

		public void ForceClose()
		{
			HandleSelectionDone();
		}

		private void HandleSelectionDone()
		{
			// Reports the held user's data, or null when nothing is held.
			var toSelect = selectionHolder.current;
			if (OnDone != null)
			{
				OnDone(toSelect == null ? null : toSelect.data);
			}
		}

		private void OnRestoreClicked()
		{
			// Restoring reports null, meaning no user.
			SelectAndDone(null);
		}

		private void SelectAndDone(UserSelectableToggleablePresenter presenter)
		{
			selectionHolder.Set(presenter);
			HandleSelectionDone();
		}

		private void OnFilterChanged()
		{
			presenters.ForEach(p => p.isFiltered = !filter.PassFilter(p));
			// Filtering changes which rows are shown, so the group delimiters are recalculated.
			itemsList.RefreshDelimeters();
			RefreshNoMatchesLabel();
		}

		private void RefreshNoMatchesLabel()
		{
			if (noMatchesFoundLabel != null)
			{
				// Shown only for a non-empty list whose entries are all filtered out.
				bool isNoFound = presenters.Count > 0 && presenters.TrueForAll(p => p.isFiltered);
				noMatchesFoundLabel.enabled = isNoFound;
				noMatchesFoundLabel.label.text = aux.UserText.NoMatchesFound;
			}
		}
	}
}
