/*
 * Shows an issue ID caption beside its status view and sizes the ID area to the room left over.
 * Refresh, width-change notifications and a per-frame width check only set layoutDirty. Update
 * then runs RefreshLayout once on the following frame, so the layout reads widths after the text
 * and status have been applied. Clicking the link area raises OnLinkClicked.
 */
using aux;
using System;
using UnityEngine;
using AppProfiler;
using ClashDetection;
using vim;

namespace ClashDetection.ResultsPanel
{
	using Marker = vim.Marker;
	public class IssueStatusColumnElement : ColumnElement
	{
		[Header("Status")]
		[SerializeField]
		private IssueStatusView IssueStatusView;
		[SerializeField]
		private RectTransform IssueStatusViewRT;
		[Header("ID Caption")]
		[SerializeField]
		private UnityEngine.UI.Text IDCaption;
		[SerializeField]
		private UnityEngine.UI.Button LinkClickArea;
		[SerializeField]
		private UnityEngine.UI.LayoutElement IDAreaLayout;
		[SerializeField]
		private UnityEngine.UI.LayoutElement IDNumberLayout;
		[SerializeField]
		private StaticTooltip tooltip;
		/// <summary>
		/// This padding sits on both sides of the status view. CaptionIDWidth is the space reserved
		/// next to the ID number.
		/// </summary>
		private const int statusHorizontalOffset = 8;
		private const int CaptionIDWidth = 17;

		private bool layoutDirty = false;
		private float prevIssueStatusViewWidth = 0;

		public event Action OnLinkClicked;

		private void Awake()
		{
			LinkClickArea.onClick.AddListener(() =>
			{
				OnLinkClicked?.Invoke();
			});
		}

		private void Update()
		{
			if(layoutDirty)
			{
				layoutDirty = false;
				RefreshLayout();
			}
			// The status view width is polled every frame because its size can change without any
			// call into this class.
			if(prevIssueStatusViewWidth != IssueStatusViewRT.rect.width)
			{
				prevIssueStatusViewWidth = IssueStatusViewRT.rect.width;
				SetLayoutDirty();
			}
		}

		public override void OnWidthChangeHandler()
		{
			SetLayoutDirty();
		}

		public void Refresh(string id, Marker.StatusEnum status, bool isAutoClosed)
		{
			IDCaption.text = id;
			IssueStatusView.Refresh(status, isAutoClosed);
			SetLayoutDirty();
			
			string statusCaption = status.ToString();
			// The caption falls back to the enum name when the status has no entry in
			// MarkersHelper.statuses.
			if(MarkersHelper.statuses.TryGetValue(status, out MarkersHelper.Status statusData))
			{
				statusCaption = UserText.GetLocalizedString(statusData.text);
			}
			
			tooltip.SetText(string.Format(aux.UserText.ClashDetection_ResultPanel_Headers_Status_Issue_Tip, id, statusCaption));
		}

		private void SetLayoutDirty()
		{
			layoutDirty = true;
		}

		[ContextMenu("Refresh")]
		void RefreshLayout()
		{
			float statusViewWidth = IssueStatusViewRT.rect.width;
			float requiredCaptionWidth = HelperV5.CalculateCaptionWidth(IDCaption, IDCaption.text);
			float availableWidth = RectTransform.rect.width - statusHorizontalOffset * 2 - statusViewWidth;

			// Example: a cell 200 wide with a status view 100 wide gives available = 200 - 16 -
			// 100 = 84. A required width of 80 is not more than 84 - 17, so the ID shrinks to 67,
			// while a required width of 50 fits and stays. When available is zero or less, the
			// measured width is kept.
			if(availableWidth > 0 && !(availableWidth > requiredCaptionWidth + CaptionIDWidth))
			{
				requiredCaptionWidth = availableWidth - CaptionIDWidth;
			}
			IDNumberLayout.minWidth = requiredCaptionWidth;
			IDNumberLayout.preferredWidth = requiredCaptionWidth;
		}
	}
}
