/*
 * Opens and closes a linked Dropdown from a click area. A click calls Open when the opened flag is
 * false and Hide otherwise. The flag changes only through OnDropdownOpened and OnDropdownClosed,
 * which also switch the click area to state 1 or 0 when changeButtonStyleOnOpen is set. Open may
 * first match the dropdown's width to this button's rect, then raises BeforeOpening, and only then
 * asks the dropdown to open.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ui6;

namespace AppProfiler
{
	public class DropdownButton : MonoBehaviour
	{
		public enum ButtonTypeEnum
		{
			Square,
			Rectangle
		}

		private RectTransform rectTransform;
		[SerializeField]
		private MultiStateButton6 clickArea;
		[SerializeField]
		private bool changeButtonStyleOnOpen = true;
		[SerializeField]
		private Dropdown targetDropdown;
		[SerializeField]
		private bool resizeDropdownByRectWidth;
		public ButtonTypeEnum Type;
		private bool opened;
		private bool isInteractable;
		public RectTransform DropdownAnchor;

		public RectTransform RectTransform
		{
			get
			{
				if(rectTransform == null)
				{
					rectTransform = this.transform as RectTransform;
				}
				return rectTransform;
			}
		}

		public Dropdown LinkedDropdown
		{
			get { return targetDropdown; }
		}

		public event Action BeforeOpening;

		public bool interactable
		{
			get { return isInteractable; }
			set
			{
				clickArea.SetInteractable(value);
				isInteractable = value;
			}
		}

		private void Awake()
		{
			clickArea.OnClick.AddListener(OnClick_Handler);
			this.rectTransform = this.transform as RectTransform;
		}

		public void SetDropdown(Dropdown dropdown)
		{
			targetDropdown = dropdown;
		}
			
		/// <summary>
		/// A click never sets opened itself, so the flag stays false until OnDropdownOpened runs,
		/// and each click keeps calling Open until then.
		/// </summary>
		private void OnClick_Handler()
		{
			if(!opened)
				Open();
			else
				Close();
		}

		public void OnDropdownOpened()
		{
			opened = true;

			if(changeButtonStyleOnOpen)
				clickArea?.SetState(1);
		}

		public void OnDropdownClosed()
		{
			opened = false;

			if(changeButtonStyleOnOpen)
				clickArea?.SetState(0);
		}

		private void Open()
		{
			if(resizeDropdownByRectWidth)
			{
				targetDropdown.SetWidth(rectTransform.rect.width);
			}
			// BeforeOpening fires after any resize but before the dropdown opens, so subscribers
			// can still change it first.
			BeforeOpening?.Invoke();
			targetDropdown.OpenByDropdownButton(this);
		}

		private void Close()
		{
			targetDropdown.Hide();
		}
	}
}
