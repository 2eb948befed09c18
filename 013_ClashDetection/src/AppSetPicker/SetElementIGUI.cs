/*
 * IGUI view for one set row, with a name, a selectable button and up to three status icons; button
 * clicks are reported through OnClick. The name's right padding is recomputed from the visible
 * icons so the text leaves room for them. The icon setters take a refreshLayout flag, so a caller
 * changing several icons can skip that work and call RefreshLayout once.
 */
using System;
using iGUI;
using ui;
using ui.common;
using UnityEngine;

namespace AppSetPicker
{
	public class SetElementIGUI : ui6.BaseViewIGUI
	{
		[SerializeField]
		private MultistateButton textName;

		[SerializeField]
		private MultistateButton multiStateButton;

		[SerializeField]
		private Area statusIconsHolder;

		[SerializeField]
		private Element iconBroken;

		[SerializeField]
		private Element iconShared;

		[SerializeField]
		private Element iconHome;

		public event Action OnClick;

		private void Awake()
		{
			this.multiStateButton.clickCallback += () =>
			{
				this.OnClick?.Invoke();
			};

			this.thisContainer.setHeight(HelperV5.UIElementHeight);
		}

		public void SetName(string name)
		{
			this.textName.Title = name;
		}

		public void SetIsSelected(bool value)
		{
			var state = value ? 1 : 0;
			// The button and the name share the same state, 1 for selected and 0 otherwise.
			this.multiStateButton.CurrentState = state;
			this.textName.CurrentState = state;
		}

		public void SetIsBroken(bool value, bool refreshLayout)
		{
			this.iconBroken.enabled = value;
			if (refreshLayout)
				this.RefreshLayout();
		}

		public void SetIsShared(bool value, bool refreshLayout)
		{
			this.iconShared.enabled = value;
			if (refreshLayout)
				this.RefreshLayout();
		}

		public void SetIsHome(bool value, bool refreshLayout)
		{
			this.iconHome.enabled = value;
			if (refreshLayout)
				this.RefreshLayout();
		}

		public void SetInteractable(bool value)
		{
			this.multiStateButton.Interactable = value;
		}

		public void RefreshLayout()
		{
			// Each visible icon adds its width plus the holder's horizontal item margin, and the
			// holder's horizontal padding is added once if any icon shows. Example: two 16-wide
			// icons with margin 4 and padding 6 give 16+4+16+4+6 = 46.
			var stylePadding = this.textName.Style.padding;
			var prevRight = stylePadding.right;
			var computedRight = 0;
			if (this.iconBroken.enabled)
			{
				computedRight += (int)this.iconBroken.rect.width;
				computedRight += this.statusIconsHolder.itemsMargin.horizontal;
			}
			if (this.iconShared.enabled)
			{
				computedRight += (int)this.iconShared.rect.width;
				computedRight += this.statusIconsHolder.itemsMargin.horizontal;
			}
			if (this.iconHome.enabled)
			{
				computedRight += (int)this.iconHome.rect.width;
				computedRight += this.statusIconsHolder.itemsMargin.horizontal;
			}
			if (this.iconBroken.enabled || this.iconShared.enabled || this.iconHome.enabled)
			{
				computedRight += this.statusIconsHolder.padding.horizontal;
			}

			// Style, rect and visible text are rebuilt only when the padding changes; left, top
			// and bottom padding are kept.
			if (!Mathf.Approximately(prevRight, computedRight))
			{
				var paddingAfter = new RectOffset(stylePadding.left, computedRight, stylePadding.top, stylePadding.bottom);
				this.textName.Style.padding = paddingAfter;
				this.textName.refreshStyle();
				this.multiStateButton.refreshRect();
				this.textName.RefreshVisibleText();
			}
		}
	}
}
