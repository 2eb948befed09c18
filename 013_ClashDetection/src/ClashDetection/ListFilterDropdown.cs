/*
 * Dropdown panel for a list filter that switches between a loading view and a regular view holding
 * an optional search box, radio groups and a list. It forwards search text changes only while
 * expanded and keeps the list builder active only while expanded. It tries to focus the search box
 * when opened or when loading ends. It also computes the fixed part of its preferred height,
 * adjusting the top padding as it goes.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace ClashDetection
{
	public class ListFilterDropdown : ui6.DropdownWithCanvas, IFilterRadioGroupHolder
	{
		public event Action<string> OnSearchViewValueChanged;

		[SerializeField]
		private int topPaddingWithoutSearch = 5;

		[Header("ListFilter Dropdown")]
		[SerializeField]
		private RectTransform dropdownRT;
		[SerializeField]
		private VerticalLayoutGroup dropdownLayout;

		[Header("Loading view")]
		[SerializeField]
		private GameObject loadingViewHolder;
		[SerializeField]
		private LayoutElement loadingViewLayout;
		[SerializeField]
		private ui5.RawImageAnimation loadingAnim;

		[Header("Regular view")]
		[SerializeField]
		private GameObject regularViewHolder;
		[SerializeField]
		private VerticalLayoutGroup regularViewLayout;
		[SerializeField]
		private int topPaddingWithSearch;
		[SerializeField]
		private RectTransform radioGroupsHolder;
		[SerializeField]
		private RectTransform searchHolder;
		[SerializeField]
		private ui6.SimpleFilterViewImpl6 searchView;
		[SerializeField]
		private ZText searchHintLabel;
		[SerializeField]
		private CustomListView listView;

		public CustomListView ListView => listView;
		public RectTransform RectTransform => dropdownRT;

		protected override void Awake()
		{
			base.Awake();

			// With silent true this removes and then adds DispatchFilterValueChange; removing a
			// handler that was never added does nothing, so this is also where the handler first
			// gets attached.
			ClearSearch();
		}

		public override bool Expanded
		{
			get => base.Expanded;
			set
			{
				base.Expanded = value;

				listView.ListBuilder.IsActive = value;
				if (value)
				{
					TryFocusSearch();
				}
			}
		}

		public void SetIsLoading(bool isLoading)
		{
			loadingViewHolder.SetActive(isLoading);
			loadingAnim.IsActive = isLoading;
			regularViewHolder.SetActive(!isLoading);
			if (!isLoading)
			{
				TryFocusSearch();
			}
		}

		public FilterRadioGroupView SpawnRadioGroupView(FilterRadioGroupView prefab)
		{
			return prefab.Spawn<FilterRadioGroupView>(radioGroupsHolder);
		}

		public void SetSearchAvailable(bool available)
		{
			searchHolder.gameObject.SetActive(available);
		}

		/// <summary>
		/// Silent clearing detaches the handler around the assignment, so resetting the value
		/// raises no OnSearchViewValueChanged; with silent false the change goes through
		/// DispatchFilterValueChange, which still drops it unless the dropdown is expanded.
		/// </summary>
		public void ClearSearch(bool silent = true)
		{
			if (silent)
			{
				searchView.OnFilterValueChanged -= DispatchFilterValueChange;
			}
			searchView.Value = null;
			if (silent)
			{
				searchView.OnFilterValueChanged += DispatchFilterValueChange;
			}
		}

		private void DispatchFilterValueChange()
		{
			if (Expanded)
			{
				OnSearchViewValueChanged?.Invoke(searchView.Value);
			}
		}

		public void TryFocusSearch()
		{
			// Focus is attempted only when both the regular view and the search holder are active,
			// so filters that are loading or have no search are left alone.
			var availableSearch = regularViewHolder.gameObject.activeSelf && searchHolder.gameObject.activeSelf;
			if (availableSearch && !searchView.IsFocused)
			{
				searchView.Focus();
			}
		}

		public void TryUnfocus()
		{
			EventSystem.current?.SetSelectedGameObject(null);
		}

		public void SetSearchHint(string caption)
		{
			var visible = !string.IsNullOrEmpty(caption);
			searchHintLabel.gameObject.SetActive(visible);
			searchHintLabel.text = caption;
		}

		/// <summary>
		/// Besides summing heights, this sets the top padding and hides the radio group holder when
		/// it has no children, so calling it changes layout state, and the padding added at the end
		/// reflects those choices.
		/// </summary>
		public float GetBasePreferredContentHeight()
		{
			float heightSum = 0;

			var loading = loadingViewHolder.gameObject.activeSelf;
			if (loading)
			{
				heightSum += loadingViewLayout.preferredHeight;

				dropdownLayout.padding.top = topPaddingWithoutSearch;
			}

			var regular = regularViewHolder.activeSelf;
			if (regular)
			{
				if (searchHolder.gameObject.activeSelf)
				{
					heightSum += searchHolder.rect.height;
					heightSum += regularViewLayout.spacing;
				}

				var groupsActive = radioGroupsHolder.childCount > 0;
				radioGroupsHolder.gameObject.SetActive(groupsActive);
				if (groupsActive)
				{
					heightSum += regularViewLayout.spacing;
				}

				// Example: with search hidden and two radio groups spawned, the padding is
				// topPaddingWithSearch and one spacing is added; with no search and no groups, the
				// padding is topPaddingWithoutSearch.
				var isTopPaddingWithSearch = searchHolder.gameObject.activeSelf || groupsActive;
				dropdownLayout.padding.top = isTopPaddingWithSearch ? topPaddingWithSearch : topPaddingWithoutSearch;
			}

			heightSum += dropdownLayout.padding.vertical;

			return heightSum;
		}

		public void GetActiveGesturesBlockers(System.Collections.Generic.List<RectTransform> list)
		{
			if (Expanded)
			{
				list.Add(dropdownRT);
			}
		}
	}
}
