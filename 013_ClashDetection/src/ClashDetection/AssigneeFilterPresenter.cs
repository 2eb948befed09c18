/*
 * Assignee list filter with search, clear-selection and deactivation enabled, plus an Any /
 * None-of mode radio group added to the dropdown. A mode click is only forwarded through
 * OnModeClicked; the owner must then call RefreshMode to move the radio selection and recompute
 * the title caption. Each refresh of items or selection recomputes whether the lone selected entry
 * is the "_NotSet_User_Key_" id, and GetTitleCaption reads that flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using aux;
using UnityEngine;

namespace ClashDetection
{
	public class AssigneeFilterPresenter : ListFilterPresenter<DropdownItemMulti, UserCoreFilterData, UserFilterItemPresenter>
	{
		public event Action<ListFilterMode> OnModeClicked;

		public override string Title => UserText.Filters_Assignee;

		protected override bool AllowDeactivate => true;
		protected override bool AllowSearchItems => true;
		protected override bool AllowClearSelection => true;

		ListFilterModeRadioGroup modeRadioGroup;
		bool isOnlyNotSetSelected;

		public AssigneeFilterPresenter(DropdownItemMulti itemPrefab, FiltersPanel.Prefabs commonPrefabs) : base(itemPrefab, commonPrefabs)
		{
			modeRadioGroup = new ListFilterModeRadioGroup(ListFilterModeSet.ANY_NONE, commonPrefabs.radio.group, commonPrefabs.radio.groupItem);
			modeRadioGroup.OnOptionClicked += mode => OnModeClicked?.Invoke(mode);

			AddRadioGroup(modeRadioGroup);
		}

		public void RefreshMode(ListFilterMode mode)
		{
			modeRadioGroup.RefreshCurrentOption(mode);
			RefreshTitleCaption();
		}

		public override void RefreshItems(IEnumerable<UserCoreFilterData> items, IEnumerable<UserCoreFilterData> selectedItems)
		{
			base.RefreshItems(items, selectedItems);
			// The && short-circuits, so First() runs only when the base reports exactly one
			// selected item.
			isOnlyNotSetSelected = CheckHasOnlyOneItemSelected() && selectedItems.First().id == "_NotSet_User_Key_";
			RefreshTitleCaption();
		}

		public override void RefreshSelection(IEnumerable<UserCoreFilterData> selectedItems, bool reGroup)
		{
			base.RefreshSelection(selectedItems, reGroup);
			isOnlyNotSetSelected = CheckHasOnlyOneItemSelected() && selectedItems.First().id == "_NotSet_User_Key_";
			RefreshTitleCaption();
		}

		protected override UserFilterItemPresenter CreatePresenterFor(UserCoreFilterData item, DropdownItemMulti itemPrefab)
		{
			return new UserFilterItemPresenter(itemPrefab, item);
		}

		/// <summary>
		/// Caption precedence: with no selection, the plain assignee title is shown. None-of mode
		/// wins over everything else. A lone "_NotSet_User_Key_" selection shows the plain title.
		/// Any other selection returns an empty string.
		/// </summary>
		protected override string GetTitleCaption()
		{
			if (!CheckHasAnySelection())
			{
				return UserText.Filters_Assignee;
			}

			if (modeRadioGroup.Value == ListFilterMode.NoneOf)
			{
				return UserText.Filters_AssigneeNot;
			}

			if (isOnlyNotSetSelected)
			{
				return UserText.Filters_Assignee;
			}

			return string.Empty;
		}
	}
}
