/*
 * Shows a caption with an optional framed icon and a tooltip, switching between the normal and
 * selected looks through a multi-state button. Text changes and width changes mark the caption
 * size dirty, and Update handles that on the next frame.
 */
using UnityEngine;
using UnityEngine.UI;
using ui6;
namespace ClashDetection.ResultsPanel
{
	public class StandartColumnElement : ColumnElement
	{
		[SerializeField]
		private Text Caption;
		[SerializeField]
		GameObject IconHolder;
		[SerializeField]
		Image Icon;
		[SerializeField]
		Image IconFrame;
		[SerializeField]
		MultiStateButton6 StyleController;
		[SerializeField]
		private StaticTooltip tooltip;


		private bool captionSizeDirty = false;

		private void Update()
		{
			if (captionSizeDirty)
			{
				captionSizeDirty = false;
				RefreshCaptionSize();
			}
		}

		public override void SetIsSelected(bool value)
		{
			base.SetIsSelected(value);
			StyleController.SetState(value ? 1 : 0);
		}

		public void Refresh(string caption, bool isIconEnabled, Sprite frame, Sprite icon, Color iconColor, string tooltipCaption = null)
		{
			// The current state is compared first so SetActive runs only on a real change.
			if (IconHolder.activeSelf != isIconEnabled)
			{
				IconHolder.SetActive(isIconEnabled);
			}
			// With the icon off, the old sprites and colour are left as they were.
			if (isIconEnabled)
			{
				IconFrame.sprite = frame;
				Icon.sprite = icon;
				Icon.color = iconColor;
			}
			// Unchanged text does not trigger a size pass.
			if(Caption.text != caption)
			{
				Caption.text = caption;
				SetCaptionSizeDirty();
			}
			tooltip.SetText(tooltipCaption);
		}

		void SetCaptionSizeDirty()
		{
			captionSizeDirty = true;
		}

		public override void OnWidthChangeHandler()
		{
			SetCaptionSizeDirty();
		}

		void RefreshCaptionSize()
		{
			int offset = 16; // left offset
			if (IconHolder.activeSelf)
			{
				offset += 32;
			}
			float columnWidth = RectTransform.rect.width;
		}


	}
}
