/*
 * Dropdown panel with an optional search field and a list whose content height is set by the
 * controller. Opening it activates the list, then sizes and places the panel on whichever side of
 * its button has more free space, and focuses the search. The search field raises
 * OnSearchViewValueChanged only while the panel is expanded, and ClearSearch can reset the field
 * without raising it. Content-height changes resize the panel only when it is open.
 */
using System;
using System.Collections.Generic;
using aux;
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection
{
	public class MoreFiltersDropdown : DropdownWithCanvas
	{
		[Header("More Filters Dropdown")]
		[SerializeField] RectTransform rt = null;
		[SerializeField] RectTransform dropdownRT = null;
		[SerializeField] VerticalLayoutGroup dropdownLayout = null;
		[SerializeField] RectTransform searchHolder = null;
		[SerializeField] SimpleFilterViewImpl6 searchView = null;
		[SerializeField] ZText searchHintLabel = null;
		[SerializeField] CustomHeightListBuilder5 listBuilder = null;
		public event Action<string> OnSearchViewValueChanged;

		DropdownHelper.PositioningSide lastPositioning;
		float basePreferredContentHeight;
		/// <summary>
		/// The last total height used for a resize. ResetPreferredContentHeight sets it to -1 so
		/// that any height triggers a refresh.
		/// </summary>
		float cachedPreferredContentHeight;

		public float Height => rt.rect.height;
		public CustomHeightListBuilder5 ListBuilder => listBuilder;

		protected override void Awake()
		{
			base.Awake();
			// Awake's silent ClearSearch is also what first subscribes DispatchFilterValueChange,
			// because the -= is a no-op when no handler is attached.
			ClearSearch();
		}

		public override bool Expanded
		{
			get => base.Expanded;
			set
			{
				base.Expanded = value;
				listBuilder.IsActive = value;
				if (value)
				{
					RefreshDropdownHeightAndPosition();
					TryFocusSearch();
				}
			}
		}

		public void SetSearchAvailable(bool available)
		{
			searchHolder.gameObject.SetActive(available);

			TryRefreshDropdownSizeAndPosition();
		}

		/// <summary>
		/// In silent mode the handler is detached around the assignment, so setting Value to null
		/// raises no search event, and it is then attached again.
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

		void DispatchFilterValueChange()
		{
			if (Expanded)
			{
				OnSearchViewValueChanged?.Invoke(searchView.Value);
			}
		}

		public void TryFocusSearch()
		{
			if (searchHolder.gameObject.activeSelf && !searchView.IsFocused)
			{
				searchView.Focus();
			}
		}

		public void SetSearchHint(string caption)
		{
			var hasCaption = !string.IsNullOrEmpty(caption);
			searchHintLabel.gameObject.SetActive(hasCaption);
			searchHintLabel.text = caption;
		}

		public void SetPreferredContentHeight(float value)
		{
			basePreferredContentHeight = value;

			TryRefreshDropdownSizeAndPosition();
		}

		public void ResetPreferredContentHeight()
		{
			basePreferredContentHeight = 0.0f;
			cachedPreferredContentHeight = -1.0f;

			TryRefreshDropdownSizeAndPosition();
		}

		void TryRefreshDropdownSizeAndPosition()
		{
			if (Expanded)
			{
				// For example, a panel opened above its button with a cached height of 300 keeps
				// its size for 250 and resizes for 350; a panel opened below resizes for either.
				var mustBeRefreshed = DropdownHelper.IsBottom(lastPositioning);
				var currentHeight = GetPreferredContentHeight();
				var isHeightMismatch = cachedPreferredContentHeight < currentHeight;

				if (mustBeRefreshed || isHeightMismatch)
				{
					RefreshDropdownHeightAndPosition();

					cachedPreferredContentHeight = currentHeight;
				}
			}
		}

		void RefreshDropdownHeightAndPosition()
		{
			var preferred = GetPreferredContentHeight();

			// The panel goes above the button only when there is strictly more room above; a tie
			// goes below. Its height is capped by that side's free space, so a preferred height of
			// 500 with 320 free gives 320.
			DropdownOpener.EvalFreeVerticalSpaceAtButton(rt, null, out var freeSpaceForTop, out var freeSpaceForBottom);
			if (freeSpaceForBottom < freeSpaceForTop)
			{
				dropdownRT.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Min(freeSpaceForTop, preferred));
				lastPositioning = DropdownOpener.UpdatePositionByRectButtonPreferTop(dropdownRT, rt, null);
			}
			else
			{
				dropdownRT.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Min(freeSpaceForBottom, preferred));
				lastPositioning = DropdownOpener.UpdatePositionByRectButtonPreferBottom(dropdownRT, rt, null);
			}
		}

		float GetPreferredContentHeight()
		{
			// Total equals the controller's height, plus the search row and one layout spacing
			// when search is visible, plus the vertical padding; for example, 400 + 30 + 4 + 16 =
			// 450.
			var contentHeight = basePreferredContentHeight;

			// add search
			if (searchHolder.gameObject.activeSelf)
			{
				contentHeight += searchHolder.rect.height;
				contentHeight += dropdownLayout.spacing;
			}

			// add padding
			contentHeight += dropdownLayout.padding.vertical;

			return contentHeight;
		}

		public void GetActiveGesturesBlockers(List<RectTransform> list)
		{
			// The panel blocks gestures only while expanded.
			if (Expanded)
			{
				list.Add(dropdownRT);
			}
		}
	}
}
