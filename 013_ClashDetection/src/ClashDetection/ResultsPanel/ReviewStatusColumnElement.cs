/*
 * Holds three alternative views for the status cell: an issue status, a review-status dropdown and
 * a loading indicator. Each Enable method calls HideAllView before activating its own view, so at
 * most one view is visible. View-only mode, selection, recycling and width changes are passed down
 * to the children. The children's dropdown-opening, click and link events are raised again as this
 * column's events.
 */
using System;
using UnityEngine;
using vim;
using ClashDetection;

namespace ClashDetection.ResultsPanel
{
	using Marker = vim.Marker;
	public class ReviewStatusColumnElement : ColumnElement
	{
		[SerializeField]
		private IssueStatusColumnElement issueStatusColumn;
		[SerializeField]
		private DropdownColumnElement dropdownColumn;
		[SerializeField]
		private LoadingColumnElement loadingColumn;
		[SerializeField]
		private StaticTooltip tooltip;

		public event Action OnLinkClicked;
		public event Action BeforeDropdownOpened;

		private void Awake()
		{
			dropdownColumn.BeforeOpenDropdown += () =>
			{
				BeforeDropdownOpened?.Invoke();
			};
			// In view-only mode, a click on the dropdown's click area reaches the row through this
			// column's own click event.
			dropdownColumn.OnClicked += FireClickEvent;
			issueStatusColumn.OnLinkClicked += () => OnLinkClicked?.Invoke();
		}

		public override void SetIsViewOnlyMode(bool value)
		{
			base.SetIsViewOnlyMode(value);
			issueStatusColumn.SetIsViewOnlyMode(value);
			dropdownColumn.SetIsViewOnlyMode(value);
			loadingColumn.SetIsViewOnlyMode(value);
		}

		public void SetDropdown(AppProfiler.Dropdown dropdown)
		{
			dropdownColumn.SetDropdown(dropdown);
		}

		public void EnableIssueStatusMode(string id, Marker.StatusEnum status, bool autoClosed)
		{
			HideAllView();
			issueStatusColumn.gameObject.SetActive(true);
			issueStatusColumn.Refresh(id, status, autoClosed);
		}

		public void EnableLoadingMode()
		{
			HideAllView();
			loadingColumn.gameObject.SetActive(true);
		}

		public void EnableDropdownMode(string caption, DropdownColumnElement.eStyle style, string tooltipCaption)
		{
			HideAllView();
			dropdownColumn.gameObject.SetActive(true);
			dropdownColumn.Refresh(caption, style);
			// The tooltip is set only in dropdown mode; the other modes leave the previous text in
			// place.
			tooltip.SetText(tooltipCaption);
		}

		public void HideAllView()
		{
			issueStatusColumn.gameObject.SetActive(false);
			dropdownColumn.gameObject.SetActive(false);
			loadingColumn.gameObject.SetActive(false);
		}

		public override void OnWidthChangeHandler()
		{
			base.OnWidthChangeHandler();
			// Only the issue status view lays itself out from the width, so only that child is
			// told.
			issueStatusColumn.OnWidthChangeHandler();
		}

		public override void BeforeRecycle()
		{
			base.BeforeRecycle();
			dropdownColumn.BeforeRecycle();
			issueStatusColumn.BeforeRecycle();
			loadingColumn.BeforeRecycle();
		}

		public override void SetIsSelected(bool value)
		{
			base.SetIsSelected(value);
			dropdownColumn.SetIsSelected(value);
			issueStatusColumn.SetIsSelected(value);
			loadingColumn.SetIsSelected(value);
		}
	}
}
