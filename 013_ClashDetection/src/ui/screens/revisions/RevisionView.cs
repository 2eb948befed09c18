/*
 * Row widget for one revision. It forwards the button's single and double clicks as its own events
 * and writes number, author, local date, time and status into its child elements. The state passed
 * in decides both the status label and the button highlight. Reset prepares a pooled instance for
 * reuse by clearing its text and removing all subscribers.
 */
using System;
using aux;
using ui.common;
using UnityEngine;
using iGUI;

namespace ui.screens.revisions
{
    [RequireComponent(typeof(MultistateButton))]
    public sealed class RevisionView : MonoBehaviour
	{
		public const float Height = 30;

		[SerializeField] private Element statusElement;
		[SerializeField] private Element revisionElement;
		[SerializeField] private Element authorElement;
		[SerializeField] private Element dateElement;
		[SerializeField] private Element timeElement;

		private MultistateButton Holder;

		public event Action OnSingleClick;
	    private void FireSingleClick()
		{
			if (OnSingleClick != null)
				OnSingleClick();
		}

		public event Action OnDoubleClick;
	    private void FireDoubleClick()
		{
			if (OnDoubleClick != null)
				OnDoubleClick();
		}

	    public float Y
	    {
	        get { return Holder.positionAndSize.y; }
	    }

        private void Awake()
		{
			Holder = GetComponent<MultistateButton>();

			Holder.clickCallback += FireSingleClick;
			Holder.doubleClickCallback += FireDoubleClick;
		}

		/// <summary>
		/// Positions the row before filling its content; the order value goes to the holder button.
		/// </summary>
		public void Refresh(long revision, RevisionModelStateEnum status, string author, DateTime date, float y, float width, int order)
		{
			Holder.positionAndSize.y = y;
            Holder.positionAndSize.width = width;

            Holder.order = order;
			
			Refresh(revision, status, author, date);
		}

		public void Refresh(long revision, RevisionModelStateEnum status, string author, DateTime date)
		{
			// Shows the zero-based revision number plus one.
			revisionElement.Title = (revision+1).ToString();

			authorElement.Title = author;

			var localTime = date.ToLocalTime();
			dateElement.Title = string.Format(UserText.shortDateFormating, localTime);
			timeElement.Title = string.Format(UserText.shortTimeFormating, localTime);

			// Latest takes priority over Current for the label; a state with neither flag shows no
			// label.
			statusElement.Title = status.Has(RevisionModelStateEnum.Latest)
				? UserText.latestRevision
				: (status.Has(RevisionModelStateEnum.Current)
					? UserText.currentRevision
					: string.Empty);

			// Selected takes priority over Current for the highlight; a state with neither flag
			// uses the normal look.
			Holder.CurrentState = status.Has(RevisionModelStateEnum.Selected)
				? MultistateButton.State.Selected 
				: ((status.Has(RevisionModelStateEnum.Current))
					? MultistateButton.State.SecondSelected
					: MultistateButton.State.Normal);
		}

		/// <summary>
		/// Dropping all subscribers means a view taken from the pool keeps no handlers from a
		/// previous model.
		/// </summary>
		public void Reset()
		{
			Holder.CurrentState = MultistateButton.State.Normal;

			revisionElement.Title = string.Empty;
			authorElement.Title = string.Empty;
			dateElement.Title = string.Empty;
			statusElement.Title = string.Empty;

			OnSingleClick = null;
			OnDoubleClick = null;
		}
	}
}
