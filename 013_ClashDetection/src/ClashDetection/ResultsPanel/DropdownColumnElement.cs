/*
 * Shows one table cell as an uppercase caption with a dropdown button and a multi-state button
 * whose look follows the cell style and the row selection. Refresh stores the style and
 * SetIsSelected stores the selection, and both then call RefreshVisual, so the two can arrive in
 * any order. In view-only mode the dropdown and the multi-state button are disabled, and a plain
 * click area that fires the column click event is shown instead.
 */
using aux;
using System;
using UnityEngine;
using UnityEngine.UI;
using AppProfiler;
using ui6;

namespace ClashDetection.ResultsPanel
{
	public class DropdownColumnElement : ColumnElement
	{
		[SerializeField]
		private Text DropdownValueCaption;
		[SerializeField]
		private DropdownButton DropdownButton;
		[SerializeField]
		private MultiStateButton6 MultistateButton;
		[SerializeField]
		private Button viewModeClickArea;

		public event Action BeforeOpenDropdown;
		
		public enum eStyle
		{
			Normal,
			Ignored,
			Closed
		}

		private bool isSelected = false;
		private eStyle currentStyle;
		/// <summary>
		/// These values are cast to int for MultiStateButton6.SetState, so the declaration order
		/// (Normal 0, Ignored 1, IgnoredSelected 2, Deleted 3) must match the button's state order.
		/// </summary>
		public enum eButtonControllStyle
		{
			Normal,
			Ignored,
			IgnoredSelected,
			Deleted
		}

		public override void SetIsViewOnlyMode(bool value)
		{
			base.SetIsViewOnlyMode(value);
			DropdownButton.interactable = value == false;
			MultistateButton.SetInteractable(value == false);
			viewModeClickArea.gameObject.SetActive(value);
		}

		public void Refresh(string caption, eStyle style)
		{
			// caption must not be null, because ToUpper is called on it directly.
			DropdownValueCaption.text = caption.ToUpper();
			currentStyle = style;
			RefreshVisual();
		}
		public override void SetIsSelected(bool value)
		{
			base.SetIsSelected(value);
			isSelected = value;
			RefreshVisual();
		}

		private void RefreshVisual()
		{
			TextAnchor alignment = TextAnchor.MiddleLeft;
			eButtonControllStyle controllerStyle = eButtonControllStyle.Normal;
			// Only Ignored depends on selection: a selected Ignored cell gets state 2 and an
			// unselected one gets state 1. Closed gets state 3 and a right-aligned caption.
			switch (currentStyle)
			{
				case eStyle.Closed:
				{
					alignment = TextAnchor.MiddleRight;
					controllerStyle = eButtonControllStyle.Deleted;
					break;
				}
				case eStyle.Ignored:
				{
					controllerStyle = isSelected ? eButtonControllStyle.IgnoredSelected : eButtonControllStyle.Ignored;
					break;
				}
				case eStyle.Normal:
				{
					controllerStyle = eButtonControllStyle.Normal;
					break;
				}
			}
			MultistateButton.SetState((int)(controllerStyle));
			DropdownValueCaption.alignment = alignment;
		}

		private void Awake()
		{
			DropdownButton.BeforeOpening += () => BeforeOpenDropdown?.Invoke();
			viewModeClickArea.onClick.AddListener(FireClickEvent);
		}

		public void SetDropdown(AppProfiler.Dropdown dropdown)
		{
			DropdownButton.SetDropdown(dropdown);
		}

		public override void BeforeRecycle()
		{
			// Every subscriber is dropped before the element goes back to the pool, so a reused
			// cell does not raise the previous row's dropdown handlers.
			BeforeOpenDropdown = null;
			base.BeforeRecycle();
		}
	}
}
