/*
 * Header view for a filter dropdown that re-raises clicks on its expand toggle and close button as
 * plain events. It also exposes setters for the title, value caption, toggled state and an
 * optional warning tooltip.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection
{
	public class FilterDropdownHeader : MonoBehaviour
	{
		public RectTransform RectTransform => rt;
		[SerializeField]
		private RectTransform rt;
		[SerializeField]
		private ui6.ToggleButton6 toggleExpandedBtn;
		[SerializeField]
		private RectTransform warningHolder;
		[SerializeField]
		private StaticTooltip warningTooltip;
		[SerializeField]
		private Button closeFilterButton;
		[SerializeField]
		private ZText titleLabel;
		[SerializeField]
		private ZText valueLabel;

		public event Action OnCloseFilterClick;
		public event Action OnToggleExpandedClick;

		private void Awake()
		{
			toggleExpandedBtn.OnClick.AddListener(() => OnToggleExpandedClick?.Invoke());
			closeFilterButton.onClick.AddListener(() => OnCloseFilterClick?.Invoke());
		}

		public void SetCloseFilterAvailable(bool available)
		{
			closeFilterButton.gameObject.SetActive(available);
		}

		public void SetToggled(bool isToggled)
		{
			toggleExpandedBtn.SetState(isToggled);
		}

		public void SetTitle(string caption)
		{
			var showLabel = !string.IsNullOrEmpty(caption);
			titleLabel.gameObject.SetActive(showLabel);

			if (showLabel)
			{
				// A non-empty caption such as Status is shown as Status: with a trailing colon.
				titleLabel.text = $"{caption}:";
			}
		}

		public void SetValueCaption(string caption)
		{
			valueLabel.text = caption;
		}

		public void SetWarning(string caption)
		{
			var showWarning = !string.IsNullOrEmpty(caption);

			// The holder is shown only for a non-empty caption, but the tooltip text is assigned
			// in both cases.
			warningHolder.gameObject.SetActive(showWarning);
			warningTooltip.SetText(caption);
		}
	}
}
