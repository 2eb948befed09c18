/*
 * Model-side presenter for one dropdown option. It spawns its row view from a prefab on Create and
 * recycles it on Release, so a view exists only between those calls. It computes its preferred
 * width from the prefab's Text components, which works even when no view exists.
 */
using System;
using UnityEngine;
using ui6;

namespace AppProfiler
{
	public class DropdownElementPresenter : IDropdownElement
	{
		private const int viewLeftOffset = 24;
		public DropdownOptions Option;
		private DropdownElement prefab;
		private DropdownElement view;
		private float width;

		public Action OnClicked;

		public bool IsViewExist => view != null;
		public bool isFiltered { get; set; }
		/// <summary>
		/// Height is fixed, whether or not a view exists.
		/// </summary>
		public float height => HelperV5.UIElementHeight;
		public string Caption => Option.Name;
		public bool CanBeFilteredBySearch => true;

		public DropdownElementPresenter(DropdownElement prefab, DropdownOptions option)
		{
			Option = option;
			this.prefab = prefab;
		}

		public RectTransform GetClickContent()
		{
			if(view != null)
			{
				return view.rectTransform;
			}

			return null;
		}

		/// <summary>
		/// Calling Create again while a view exists does nothing. A new view is subscribed to
		/// clicks and filled with the option's data right away.
		/// </summary>
		public void Create(Transform parent)
        {
			if(view == null)
			{
				view = prefab.Spawn(parent);
				view.OnClick += ClickHandler;
				RefreshView();
			}
        }

		public void Release()
		{
			if(view != null)
			{
				// Unsubscribing before Recycle keeps a reused view from calling this presenter's
				// OnClicked.
				view.OnClick -= ClickHandler;
				view.Recycle();
				view = null;
			}
		}

		private void RefreshView()
        {
			if (view != null)
			{
				view.SetLabel(Option.Name);
				view.SetTooltipCaption(Option.Tooltip);
				view.SetIcon(Option.Icon);
				view.SetInteractable(Option.IsInteractable);
				view.SetKeyTip(Option.KeyTip);
				view.RefreshTextLayout(width);
			}
		}

		private void ClickHandler()
        {
			OnClicked?.Invoke();
        }

		public void SetPosition(float x, float y)
        {
			if(view != null)
			{
				// Callers pass y as a downward distance, while anchoredPosition y grows upward, so
				// the value is negated.
				view.SetPosition(x, -y);
			}
		}

		public void SetWidth(float value)
		{
			width = value;
			RefreshView();
		}

		/// <summary>
		/// For a label of 80 and a key tip of 30 the result is 80 + 30 + 24 = 134; with no key tip
		/// it is 104.
		/// </summary>
		public float GetPreferredWidth()
		{
			float textWidth = GetTextPreferredWidth(prefab.label, Option.Name);
			float tooltipWidth = GetTooltipWidth();
			return textWidth + tooltipWidth + viewLeftOffset;
		}

		private float GetTooltipWidth()
		{
			if (prefab.tipCaption == null || string.IsNullOrEmpty(Option.KeyTip))
				return 0f;
			return GetTextPreferredWidth(prefab.tipCaption, Option.KeyTip);
		}

		/// <summary>
		/// Measures the given caption using the prefab's Text settings. It rounds after removing
		/// the DPI scale, so results are in unscaled UI units.
		/// </summary>
		private float GetTextPreferredWidth(UnityEngine.UI.Text component, string caption)
		{
			var TexGenSettings = component.GetGenerationSettings(new Vector2(0, 24));
			TexGenSettings.scaleFactor = RetinaSupport.uiDPIScale;
			component.cachedTextGenerator.Populate(caption, TexGenSettings);
			float preferW = Mathf.Round(component.cachedTextGenerator.GetPreferredWidth(caption, TexGenSettings) / RetinaSupport.uiDPIScale);
			return preferW;
		}
	}
}
