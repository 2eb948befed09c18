/*
 * The view for one dropdown row, made of a label, an optional key-tip caption, an icon, tooltips
 * and a button. Button clicks are forwarded as OnClick, and SetLabel raises OnCaptionChanged for
 * listeners that depend on the caption. The setters skip optional parts that are not assigned.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

namespace AppProfiler
{
	public class DropdownElement : MonoBehaviour
	{
		public bool IgnoreWhileDropdownWidthCalculating;
		public Text label;
		public Text tipCaption;
		public RectTransform rectTransform;
		[SerializeField]
		private float offset = 24;
		[SerializeField]
		private Button button;
		[SerializeField]
		private Image icon;
		[SerializeField]
		private LayoutElement tipLayoutElement;
		[SerializeField]
		private StaticTooltip tooltip;
		[SerializeField]
		private TooltipOnText tooltipIfShorten;

		public float Height => rectTransform.rect.height;

		public event Action OnClick;
		public event Action OnCaptionChanged;

		private void Awake()
		{
			button.onClick.AddListener(() => OnClick?.Invoke());
			rectTransform.sizeDelta = new Vector2(0, HelperV5.UIElementHeight);
		}

		public void SetPosition(float x, float y)
		{
			rectTransform.anchoredPosition = new Vector2(x, y);
		}

		public void SetLabel(string txt)
		{
			label.text = txt;
			OnCaptionChanged?.Invoke();
		}

		public void SetKeyTip(string value)
		{
			if(tipCaption != null)
			{
				tipCaption.text = value;
			}
		}

		public void SetTooltipCaption(string value)
		{
			// Only one tooltip is active at a time. Non-empty text enables the static tooltip and
			// disables tooltipIfShorten. Empty or null text disables the static tooltip and
			// enables tooltipIfShorten, and tooltipIfShorten is also enabled when no static
			// tooltip is assigned.
			bool generalTooltip = false;
			
			if(tooltip != null)
			{
				if(!string.IsNullOrEmpty(value))
				{
					tooltip.enabled = true;
					tooltip.SetText(value);
					generalTooltip = true;
				}
				else
				{
					tooltip.enabled = false;
				}
			}

			if(tooltipIfShorten != null)
			{
				tooltipIfShorten.enabled = !generalTooltip;
			}
		}

		/// <summary>
		/// A null sprite hides the icon object but leaves the previous sprite in place.
		/// </summary>
		public void SetIcon(Sprite spr)
		{
			if(icon == null)
				return;

			if(spr != null)
			{
				icon.sprite = spr;
				icon.gameObject.SetActive(true);
			}
			else
			{
				icon.gameObject.SetActive(false);
			}
		}

		public void SetInteractable(bool value)
		{
			button.interactable = value;
		}

		/// <summary>
		/// Gives the tip layout a preferred width equal to the measured key-tip width, or 0 when
		/// there is no tip text.
		/// </summary>
		public void RefreshTextLayout(float width)
		{
			float tooltipWidth = GetTooltipWidth();

			if (tipLayoutElement != null)
			{
				tipLayoutElement.preferredWidth = tooltipWidth;
			}
		}

		private float GetTooltipWidth()
		{
			if (tipCaption == null || string.IsNullOrEmpty(tipCaption.text))
				return 0f;
			return GetTextPreferredWidth(tipCaption);
		}

		/// <summary>
		/// Measures with the generator scaled by uiDPIScale, then divides by it and rounds, giving
		/// unscaled UI units. For example, 130 at scale 2 becomes 65.
		/// </summary>
		private float GetTextPreferredWidth(Text component)
		{
			var TexGenSettings = component.GetGenerationSettings(new Vector2(0, 24));
			TexGenSettings.scaleFactor = RetinaSupport.uiDPIScale;
			component.cachedTextGenerator.Populate(component.text, TexGenSettings);
			float preferW = Mathf.Round(component.cachedTextGenerator.GetPreferredWidth(component.text, TexGenSettings) / RetinaSupport.uiDPIScale);
			return preferW;
		}

		/// <summary>
		/// Only the label text and icon sprite are carried over; tooltip, key tip and interactivity
		/// are not.
		/// </summary>
		public DropdownOptions GetOptions()
		{
			var options = new DropdownOptions(label.text, icon.sprite);
			return options;
		}
	}
}
