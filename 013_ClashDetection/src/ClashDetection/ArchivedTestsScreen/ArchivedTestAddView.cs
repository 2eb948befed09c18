/*
 * Shows the extra columns of one archived-test row in the Unity UI and reports clicks on it. A
 * presenter fills each column through the caption setters, moves the row with SetPosition, and
 * lays the columns out with RefreshSizeAndPositions. That method walks the shared header list from
 * left to right and places each matching column at a running x offset. Headers with no column
 * here, such as Name, are skipped and do not advance x, so the first column here starts at zero.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;

using ui6;

using ClashDetection.ClashTestRevision;

namespace ClashDetection.ArchivedTestsScreen
{
	public class ArchivedTestAddView : MonoBehaviour
	{
		/// <summary>
		/// Raised on each click of clickArea. The Awake listener reads this event at click time, so
		/// subscribers added after Awake are still called.
		/// </summary>
		public event Action OnClicked;

		[SerializeField]
		ColumnView numberColumn;

		[SerializeField]
		DateTimeColumnView deletedAtColumn;
		[SerializeField]
		ColumnView deletedByColumn;

		[SerializeField]
		DateTimeColumnView createdAtColumn;
		[SerializeField]
		ColumnView createdByColumn;

		[SerializeField]
		ColumnView totalClashesColumn;
		[SerializeField]
		ColumnView clashGroupsTotalClashingColumn;
		[SerializeField]
		ColumnView issuesColumn;

		[SerializeField]
		MultiStateButton6 clickArea;

		[SerializeField]
		SelInspector.ButtonStateController buttonStateController;

		[SerializeField]
		RectTransform rectTransform;

		private void Awake()
		{
			clickArea.OnClick.AddListener(() =>
			{
				OnClicked?.Invoke();
			});
		}

		/// <summary>
		/// Exposed so ArchivedTestPresenter can link it with the main view's controller through its
		/// ButtonStatesAggregator.
		/// </summary>
		public SelInspector.ButtonStateController GetButtonStateController()
		{
			return buttonStateController;
		}

		public void SetPosition(float x, float y)
		{
			rectTransform.anchoredPosition = new Vector2(x, y);
		}

		public void SetIsSelected(bool value)
		{
			// Selected maps to button state 1 and unselected to state 0.
			clickArea.SetState(value ? 1 : 0);
		}

		public void SetNumberCaption(string value)
		{
			numberColumn.SetCaption(value);
		}

		public void SetDeletedAtCaption(string date, string time)
		{
			deletedAtColumn.SetCaption(date, time);
		}

		public void SetDeletedByCaption(string value)
		{
			deletedByColumn.SetCaption(value);
		}

		public void SetCreatedAtCaption(string date, string time)
		{
			createdAtColumn.SetCaption(date, time);
		}

		public void SetCreatedByCaption(string value)
		{
			createdByColumn.SetCaption(value);
		}

		public void SetToltalClashesCaption(string value)
		{
			totalClashesColumn.SetCaption(value);
		}

		public void SetClashGroupsCaption(string value)
		{
			clashGroupsTotalClashingColumn.SetCaption(value);
		}

		public void SetIssuesCaption(string value)
		{
			issuesColumn.SetCaption(value);
		}

		public void RefreshSizeAndPositions(List<HeaderPresenter> headers)
		{
			// Left edge of the next column. It grows only by the widths of headers that map to a
			// column here. Example: headers Name 200, Number 100 and DeletedAt 160 put Number at 0
			// and DeletedAt at 100.
			var x = 0f;
			foreach (var item in headers)
			{
				if (SetColumnSizeAndPosition(item.Type, item.Width, x)) x += item.Width;
			}
		}

		/// <summary>
		/// Returns false when the header type has no column in this view, so the caller does not
		/// advance its offset.
		/// </summary>
		private bool SetColumnSizeAndPosition(HeaderPresenter.eHeaderType type, float width, float x)
		{
			IHasWidthAndPosition column = null;

			switch (type)
			{
				case HeaderPresenter.eHeaderType.Number: column = numberColumn; break;
				case HeaderPresenter.eHeaderType.DeletedAt: column = deletedAtColumn; break;
				case HeaderPresenter.eHeaderType.DeletedBy: column = deletedByColumn; break;
				case HeaderPresenter.eHeaderType.CreatedAt: column = createdAtColumn; break;
				case HeaderPresenter.eHeaderType.CreatedBy: column = createdByColumn; break;
				case HeaderPresenter.eHeaderType.TotalClashes: column = totalClashesColumn; break;
				case HeaderPresenter.eHeaderType.ClashGroups: column = clashGroupsTotalClashingColumn; break;
				case HeaderPresenter.eHeaderType.Issues: column = issuesColumn; break;
			}

			// A Name header reaches here with column still null, as does any header type the
			// switch does not list.
			if (column != null)
			{
				column.SetPosition(x);
				column.SetWidth(width);

				return true;
			}

			return false;
		}
	}
}
