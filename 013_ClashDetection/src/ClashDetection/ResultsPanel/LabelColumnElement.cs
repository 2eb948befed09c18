/*
 * Text column cell. Its caption look is picked from two flags, passive and selected, and its
 * clicks, right clicks and double clicks are forwarded to the ColumnElement events.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.ResultsPanel
{
	public class LabelColumnElement : ColumnElement
	{
		[SerializeField] private Text Caption;
		[SerializeField] private ui6.MultiStateButton6 captionStyleController;
		[SerializeField] private RightClickArea rightClickArea;
		[SerializeField] private DoubleClickButton doubleClickButton;
		
		public enum eCaptionStyle { Normal, Passive }

		private bool isSelected;
		private bool isPassive;
		
		private void Awake()
		{
			captionStyleController.OnClick.AddListener(FireClickEvent);
			rightClickArea.onRightClick += FireRightClickEvent;
			doubleClickButton.onDoubleClick.AddListener(FireDoubleClickEvent);
		}

		public void Refresh(string caption, eCaptionStyle style = eCaptionStyle.Normal)
		{
			SetCaptionAndStyle(caption, style);
		}

		public override void SetIsSelected(bool value)
		{
			base.SetIsSelected(value);
			isSelected = value;
			RefreshCaptionStyle();
		}
		
		private void SetCaptionAndStyle(string caption, eCaptionStyle style)
		{
			// The style is kept as a flag so that SetIsSelected can recompute the look without the
			// style being passed again.
			isPassive = style == eCaptionStyle.Passive;
			
			if (Caption.text != caption)
				Caption.text = caption;
			
			RefreshCaptionStyle();
		}
		
		/// <summary>
		/// Passive wins over selected: a passive selected cell shows state 2, a selected normal
		/// cell shows 1, and any other cell shows 0.
		/// </summary>
		private void RefreshCaptionStyle()
		{
			if (isPassive)
			{
				captionStyleController.SetState(2);
				return;
			}

			if (isSelected)
			{
				captionStyleController.SetState(1);
				return;
			}

			captionStyleController.SetState(0);

		}
	}
}
